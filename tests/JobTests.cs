/*
 * Runs the built program end to end under mono and checks what it publishes on the loopback bus,
 * what it prints and the log files it writes. Each test writes a tester config into the program
 * folder with WriteTester, opens a Catch listener on the test's own port before starting the
 * program, then starts the program with Run or WithReceiver and reads the published messages with
 * Take. Helpers share the fixed 20-second wait and the program folder. The order matters: a
 * datagram sent before a listener has bound its port is never received.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TIBCO.Rendezvous;
using Xunit;

namespace TIBRVClient.Tests
{
	/// <summary>
	/// Each test starts the built program with mono as the README does, with standard input closed,
	/// on a service port of its own, and catches what it publishes on the stand-in bus.
	/// </summary>
	public class JobTests
	{
		private static readonly string folder		= AppDomain.CurrentDomain.BaseDirectory;
		private static readonly TimeSpan wait		= TimeSpan.FromSeconds( 20 );

		[Fact]
		public void SenderInCountModePublishesEachMessageAndWritesTheSummary()
		{
			// Ticks make the name unique across runs, so Summary finds only this run's line.
			string appName						= "COUNT" + DateTime.Now.Ticks;
			WriteTester( "count.xml", "<application name=\"" + appName + "\"/>"
				+ "<tester testerType=\"sender\" mode=\"NORMAL\" subject=\"EQP.EQ03.REQUEST\"/>"
				+ "<condition conditionType=\"COUNT\" interval=\"10\" upto=\"3\"/>"
				+ "<message msgType=\"FILE\" msg=\"S7F25.xml\"/>", 7601, "<field name=\"SenderId\" data=\"7\"/>" );
			// "*" matches one element, so EQP.*.REQUEST catches EQP.EQ03.REQUEST.
			BlockingCollection<Message> sent	= Catch( 7601, "EQP.*.REQUEST" );

			Run( "count.xml,,1,3,EQ" );

			for( int tid = 1; tid <= 3; tid++ )
			{
				Message message					= Take( sent );
				string text						= (string)message.GetField( "TransactionMessage" ).Value;
				// Messages arrive in send order, so the transaction ids read 1, 2, 3 here.
				Assert.Contains( "<Eqp id=\"EQ03\"/><Message id=\"" + tid + "\"/>", text );
				Assert.DoesNotContain( "[TIME]", text );
				// Equal against a boxed value passes only if the field arrived as the int 7, not
				// the string "7".
				Assert.Equal( 7, message.GetField( "SenderId" ).Value );
			}
			// Checks only what has arrived by now; it does not wait for a late fourth message.
			Assert.Empty( sent );
			Assert.Matches( "^START_TIME=.+\tEND_TIME=.+\tDURATION\\(MIN\\)=0\tAPPNAME=" + appName + "\tEQPID=EQ03\tSEND=3$", Summary( appName ) );

			// A message that cannot be sent (larger than one datagram of the stand-in bus) is reported.
			WriteTester( "toolarge.xml", "<application name=\"\"/><tester testerType=\"SENDER\" mode=\"\" subject=\"EQP.EQ03.REQUEST\"/>"
				+ "<condition conditionType=\"COUNT\" interval=\"10\" upto=\"1\"/><message msgType=\"TEXT\" msg=\"" + new string( 'x', 70000 ) + "\"/>", 7601, "" );
			// 70000 bytes of text exceed one UDP datagram, so Transport.Send throws and the
			// program prints that error.
			Assert.Contains( "Message too long", Run( "toolarge.xml,,1,3,EQ" ) );
		}

		/// <summary>
		/// upto is minutes here: 0 ends after the first send, where count mode would never end.
		/// </summary>
		[Fact]
		public void SenderInDurationModeStopsWhenTheMinutesHavePassed()
		{
			string appName						= "DURATION" + DateTime.Now.Ticks;
			WriteTester( "duration.xml", "<application name=\"" + appName + "\"/>"
				+ "<tester testerType=\"SENDER\" mode=\"NORMAL\" subject=\"EQP.EQ01.REQUEST\"/>"
				+ "<condition conditionType=\"DURATION\" interval=\"10\" upto=\"0\"/>"
				+ "<message msgType=\"FILE\" msg=\"S7F25.xml\"/>", 7602, "" );
			BlockingCollection<Message> sent	= Catch( 7602, "EQP.EQ01.REQUEST" );

			Run( "duration.xml,,1,1,EQ" );

			// With upto 0 minutes exactly one send is expected.
			Assert.Contains( "<Message id=\"1\"/>", (string)Take( sent ).GetField( "TransactionMessage" ).Value );
			Assert.Empty( sent );
			Assert.EndsWith( "APPNAME=" + appName + "\tEQPID=EQ01\tSEND=1", Summary( appName ) );
		}

		[Fact]
		public void ReceiverRepliesWithTheRecipeOfTheRequestedPPID()
		{
			// Catching replies before the receiver starts keeps an early reply from being lost.
			BlockingCollection<Message> replies	= Catch( 7603, "EQP.REPLY" );
			StringBuilder output				= new StringBuilder();
			WithReceiver( 7603, output, () =>
			{
				Request( 7603, "EQ01", "M-17" );
				string reply					= (string)Take( replies ).GetField( "TransactionMessage" ).Value;

				Assert.Contains( "<Message id=\"M-17\"/>", reply );
				Assert.Contains( "&lt;A 'RCP001'&gt; &lt;A 'TEMP=100'&gt;", reply );
				Assert.True( Eventually( () => Printed( output ).Contains( "RECV  : PPBODY_REQUEST\tS=7\tF=25" ) && Printed( output ).Contains( "REPLY : PPBODY_REPLY\tS=7\tF=26" ) ) );
				// On Mono the backslashes are no separator, so this whole path is one folder name
				// inside the program folder.
				Assert.True( Eventually( () => Directory.GetFiles( Path.Combine( folder, "C:\\LogDir\\TIBListener\\EQ01" ) )
					.Any( file => File.ReadAllText( file ).Contains( "EQ01\t\tCount=1\tMsg=REPLY : PPBODY_REPLY\tS=7\tF=26" ) ) ) );
			} );
		}

		[Fact]
		public void ReceiverSendsNoReplyWithoutARecipe()
		{
			BlockingCollection<Message> replies	= Catch( 7604, "EQP.REPLY" );
			WithReceiver( 7604, new StringBuilder(), () =>
			{
				// Request always sends on EQP.EQ01.REQUEST, so this request reaches the EQ01
				// receiver but carries EQ09 in its body, and no reply is expected.
				Request( 7604, "EQ09", "UNKNOWN" );
				Request( 7604, "EQ01", "UNKNOWN-PPID", "RCP999" );
				Request( 7604, "EQ01", "KNOWN" );

				Assert.Contains( "<Message id=\"KNOWN\"/>", (string)Take( replies ).GetField( "TransactionMessage" ).Value );
				// Only the KNOWN request with the PPID RCP001 may have produced a reply.
				Assert.Empty( replies );
			} );
		}

		[Fact]
		public void StartUpErrorsPrintAnErrorAndExit()
		{
			Assert.Contains( "[ERROR] The configuration file does not exist.", Run( "missing.xml,,1,1,EQ" ) );
			// A second argument makes args.Length 2, which the program rejects.
			Assert.Contains( "[ERROR] Parameter is incorrect(args.Length: 2)", Run( "count.xml,,1,1,EQ", "extra" ) );

			WriteTester( "nomessage.xml", "<application name=\"\"/><tester testerType=\"SENDER\" mode=\"\" subject=\"S\"/>"
				+ "<condition conditionType=\"COUNT\" interval=\"10\" upto=\"1\"/><message msgType=\"FILE\" msg=\"missing.xml\"/>", 7605, "" );
			Assert.Contains( "[ERROR] The message file does not exist.", Run( "nomessage.xml,,1,1,EQ" ) );

			WriteTester( "nomode.xml", "<application name=\"\"/><tester testerType=\"RECEIVER\" subject=\"S\" mySubject=\"S\"/>", 7605, "" );
			// The RECEIVER tester has no mode attribute, and the run is expected to print a null
			// reference message.
			Assert.Contains( "Object reference not set to an instance of an object", Run( "nomode.xml,,1,1,EQ" ) );

			// A listener that cannot be made (no such port on the stand-in bus) ends the receiver.
			WriteTester( "badport.xml", "<application name=\"\"/><tester testerType=\"RECEIVER\" mode=\"\" subject=\"S\" mySubject=\"S\"/>", 70000, "" );
			// Port 70000 is above 65535, so building the listener's IPEndPoint throws an
			// out-of-range error naming port.
			Assert.Contains( "Parameter name: port", Run( "badport.xml,,1,1,EQ" ) );
		}

		[Fact]
		public async Task SendRequestReturnsTheReplyOrNullAfterTenSeconds()
		{
			BlockingCollection<Message> requests	= Catch( 7606, "REQ.>" );
			TIBSender sender					= new TIBSender();
			sender.Subject						= "REQ.EQ01.PING";
			sender.ServiceNo					= "7606";
			sender.FieldName					= "TransactionMessage";
			sender.Open();

			// SendRequest blocks, so it runs on another task while this thread answers.
			Task<Message> request				= Task.Run( () => sender.SendRequest( "PING" ) );
			Message received					= Take( requests );
			Assert.Equal( "PING", received.GetField( "TransactionMessage" ).Value );
			// The reply goes to the inbox subject that SendRequest set as the reply subject.
			Message reply						= new Message { SendSubject = received.ReplySubject };
			reply.AddField( "TransactionMessage", "PONG" );
			new NetTransport( "7606", "", "" ).Send( reply );
			Assert.Equal( "PONG", ( await request ).GetField( "TransactionMessage" ).Value );

			Stopwatch watch						= Stopwatch.StartNew();
			// Nobody answers, so the expected result is null and the elapsed time is checked
			// against 9.5 to 15 seconds.
			Assert.Null( sender.SendRequest( "NOBODY" ) );
			Assert.InRange( watch.Elapsed.TotalSeconds, 9.5, 15 );
		}

		/// <summary>
		/// A rooted second field is the config file as given; a TEXT message is sent as written,
		/// with [TID] filled per send and [EQID] left as it is.
		/// </summary>
		[Fact]
		public void SenderReadsARootedConfigWithATextMessage()
		{
			string config						= Path.Combine( Path.GetTempPath(), "rooted-text.xml" );
			File.WriteAllText( config, "<tester-config><application name=\"\"/>"
				+ "<tester testerType=\"SENDER\" mode=\"NORMAL\" subject=\"TEXT.OUT\"/>"
				+ "<condition conditionType=\"COUNT\" interval=\"10\" upto=\"2\"/>"
				+ "<message msgType=\"TEXT\" msg=\"&lt;Ping id='[TID]' eqp='[EQID]'/&gt;\"/>"
				+ Tibrv( 7607, "" ) + "</tester-config>" );
			BlockingCollection<Message> sent	= Catch( 7607, "TEXT.OUT" );

			// The first field names a file that does not exist, so only the rooted second field
			// can supply the config.
			Run( "missing.xml," + config + ",1,1,EQ" );

			Assert.Equal( "<Ping id='1' eqp='[EQID]'/>", Take( sent ).GetField( "TransactionMessage" ).Value );
			Assert.Equal( "<Ping id='2' eqp='[EQID]'/>", Take( sent ).GetField( "TransactionMessage" ).Value );
		}

		private static string Tibrv( int p_port, string p_fields )
		{
			// serviceno becomes the UDP port; p_fields holds extra field elements such as
			// SenderId.
			return "<tibrv network=\"\" serviceno=\"" + p_port + "\" daemon=\"\" fieldname=\"TransactionMessage\">" + p_fields + "</tibrv>";
		}

		private static void WriteTester( string p_name, string p_elements, int p_port, string p_fields )
		{
			File.WriteAllText( Path.Combine( folder, p_name ), "<tester-config>" + p_elements + Tibrv( p_port, p_fields ) + "</tester-config>" );
		}

		/// <summary>
		/// Everything published on the port under the subject, as it arrives.
		/// </summary>
		private static BlockingCollection<Message> Catch( int p_port, string p_subject )
		{
			BlockingCollection<Message> messages	= new BlockingCollection<Message>();
			TIBCO.Rendezvous.Queue queue		= new TIBCO.Rendezvous.Queue();
			Listener listener					= new Listener( queue, new NetTransport( p_port.ToString(), "", "" ), p_subject, null );
			listener.MessageReceived			+= ( source, e ) => messages.Add( e.Message );
			// Dispatch blocks until an event arrives; the background thread lets the test host
			// exit, and the listener is never destroyed.
			new Thread( () => { while( true ) queue.Dispatch(); } ) { IsBackground = true }.Start();
			return messages;
		}

		private static Message Take( BlockingCollection<Message> p_messages )
		{
			Message message;
			// Fails the test if nothing arrives within the 20-second wait.
			Assert.True( p_messages.TryTake( out message, wait ), "nothing was published" );
			return message;
		}

		private static Process Start( StringBuilder p_output, params string[] p_args )
		{
			// Each argument is quoted, so empty fields such as the one in "count.xml,,1,3,EQ" stay
			// intact.
			ProcessStartInfo info				= new ProcessStartInfo( "mono", "\"" + Path.Combine( folder, "TIBRVConsoleTester.exe" ) + "\" \"" + string.Join( "\" \"", p_args ) + "\"" );
			info.UseShellExecute				= false;
			info.RedirectStandardInput			= true;
			info.RedirectStandardOutput			= true;
			Process process						= Process.Start( info );
			// Closing the redirected input gives the program end of input at once.
			process.StandardInput.Close();
			// The handler runs on another thread, so writes and Printed lock the same builder.
			process.OutputDataReceived			+= ( source, e ) => { lock( p_output ) p_output.AppendLine( e.Data ); };
			process.BeginOutputReadLine();
			return process;
		}

		/// <summary>
		/// Runs the program to its end (it always exits with -1) and gives what it printed.
		/// </summary>
		private static string Run( params string[] p_args )
		{
			StringBuilder output				= new StringBuilder();
			using( Process process = Start( output, p_args ) )
			{
				// After 60 seconds the program is killed; the untimed WaitForExit then also waits
				// for the redirected output to be fully read.
				if( !process.WaitForExit( 60000 ) ) process.Kill();
				process.WaitForExit();
				// Exit code -1 appears as 255 because the process status keeps only its low 8
				// bits.
				Assert.Equal( 255, process.ExitCode );
			}
			return output.ToString();
		}

		/// <summary>
		/// Runs the test while a TRACE receiver for EQ01 listens on the port, then ends the receiver;
		/// its listener log starts empty.
		/// </summary>
		private static void WithReceiver( int p_port, StringBuilder p_output, Action p_test )
		{
			string logDir						= Path.Combine( folder, "C:\\LogDir\\TIBListener\\EQ01" );
			// Deleting the old log makes a "Count=1" line prove this run's reply.
			if( Directory.Exists( logDir ) ) Directory.Delete( logDir, true );
			WriteTester( "receiver" + p_port + ".xml", "<application name=\"\"/>"
				+ "<tester testerType=\"RECEIVER\" mode=\"TRACE\" subject=\"EQP.REPLY\" mySubject=\"EQP.[EQID].REQUEST\"/>", p_port, "" );
			Process receiver					= Start( p_output, "receiver" + p_port + ".xml,,1,1,EQ" );
			try
			{
				// The result is not asserted; waiting for the listener line keeps the first
				// request from being sent before the receiver has bound the port.
				Eventually( () => Printed( p_output ).Contains( "TIB/rv Listener Subject" ) );
				p_test();
			}
			finally
			{
				// The receiver keeps running after the test, so it is killed here.
				if( !receiver.HasExited ) receiver.Kill();
				receiver.WaitForExit();
				receiver.Dispose();
			}
		}

		private static string Printed( StringBuilder p_output )
		{
			lock( p_output ) return p_output.ToString();
		}

		private static bool Eventually( Func<bool> p_condition )
		{
			Stopwatch watch						= Stopwatch.StartNew();
			while( !p_condition() && watch.Elapsed < wait ) Thread.Sleep( 50 );
			// One last check counts a condition that turns true right at the deadline.
			return p_condition();
		}

		/// <summary>
		/// The one summary line of the application; under Mono the log file is named
		/// C:\LogDir\TIBSender\TIBSender_yyyyMMddHH.log in the program's folder.
		/// </summary>
		private static string Summary( string p_appName )
		{
			// The tab after the name keeps COUNT1 from matching COUNT12; Single fails unless
			// exactly one line matches.
			return Directory.GetFiles( folder, "C:\\LogDir\\TIBSender\\TIBSender_*.log" )
				.SelectMany( file => File.ReadAllLines( file ) ).Single( line => line.Contains( "APPNAME=" + p_appName + "\t" ) );
		}

		/// <summary>
		/// Sends the shipped S7F25 request (PPID RCP001, or the one given) through the program's TIBSender.
		/// </summary>
		private static void Request( int p_port, string p_eqpId, string p_messageId, string p_ppid = "RCP001" )
		{
			TIBSender sender					= new TIBSender();
			sender.Subject						= "EQP.EQ01.REQUEST";
			sender.ServiceNo					= p_port.ToString();
			sender.FieldName					= "TransactionMessage";
			sender.Open();
			// Fills the file's placeholders with a fixed time, and swaps the PPID only when
			// another is given.
			sender.Send( File.ReadAllText( Path.Combine( folder, "S7F25.xml" ) ).Replace( "[EQID]", p_eqpId ).Replace( "[TID]", p_messageId ).Replace( "[TIME]", "2026-12-13 10:00:00.000" ).Replace( "RCP001", p_ppid ) );
		}
	}
}
