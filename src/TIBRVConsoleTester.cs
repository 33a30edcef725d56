/*
 * Console entry point that runs as either a sender or a receiver over Rendezvous, chosen by a
 * config XML named in a single comma-separated argument. Main creates the tester, and
 * initializeTester records the executable folder before parseParameter reads the argument and
 * parseConfig fills the fields. startSend then loops, sending a templated message until a count or
 * time limit, and writes a summary line. Otherwise startListener subscribes, and the TDispatch
 * thread takes each received message from recvQueue, looks up a recipe reply and sends it through
 * the same TIBSender. Most setup errors print a message and exit the process.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TIBRVClient
{
	/// <summary>
	/// TIBRVConsoleTester에 대한 요약 설명입니다.
	/// </summary>
    class TIBRVConsoleTester
	{
        private TIBSender tibSender								= null;
        private TIBListener tibListener							= null;
        /// <summary>
        /// The queue is synchronized because TIBListener's dispatch thread enqueues while TDispatch
        /// dequeues.
        /// </summary>
        private Queue recvQueue									= Queue.Synchronized(new Queue());
        private Thread dispatchThread							= null;
        private TIBLogger tibSenderLogger							= null;
        private TIBLogger tibListenerLogger							= null;
        private string targetSubject							= "";
        private string mySubject								= "";
        private string tibrvNetwork								= "";
        private string tibrvServiceNo							= "";
        private string tibrvDaemon								= "";
        private string tibrvFieldName							= "";
        private Hashtable tibrvAddFieldHash						= null; 

        /// <summary>
        /// The meaning depends on isCount: it is a message count in COUNT mode and a number of
        /// minutes in DURATION mode. A value of 0 in COUNT mode sends forever.
        /// </summary>
        private long sendCount									= 0;
        private string appName									= "";
        private string sendMessage								= "";
        private int sendInterval								= 1000; 
        
        private string testerType								= "";
        private bool isCount									= true;
        private string startPath								= "";
        private int appId										= 0;
        private int senderId									= 0;
        private string eqpID									= "";
        private string testerMode								= "";
        
        private string msgCommand								= "";

        private static TIBRVConsoleTester tibrvConsoleTester		= null;
        
        [STAThread]
        static void Main( string[] args )
		{
            try
            {
                tibrvConsoleTester = new TIBRVConsoleTester();

                tibrvConsoleTester.initializeTester( args );

                // The comparison ignores case; any other testerType falls through and Main
                // returns. In RECEIVER mode Main returns at once, while the foreground listener
                // and TDispatch threads keep the process alive.
                if ( tibrvConsoleTester.testerType.ToUpper().Equals("SENDER") )
                {
                    tibrvConsoleTester.startSend();
                }
                else if ( tibrvConsoleTester.testerType.ToUpper().Equals("RECEIVER") )
                {
                    tibrvConsoleTester.startListener();
                }
            }
            catch( Exception e )
            {
                // Waits for Enter before exiting so that the error stays visible in the console.
                Console.WriteLine( e.Message );
                Console.ReadLine();
                Environment.Exit( -1 );
            }
        }

        ~TIBRVConsoleTester()
        {
            if ( tibSender != null )
            {
                tibSender      = null;
            }
            
            if ( tibListener  != null )
            {
                tibListener    = null;
            }
        }

        public void initializeTester( string[] args )
        {
            // With no arguments nothing is loaded, testerType stays "", and Main does nothing.
            if ( args != null && args.Length > 0 )
            {
                startPath = Application.ExecutablePath;
                // Cuts off the file name, keeping the folder without its trailing separator.
                startPath = startPath.Substring( 0, startPath.LastIndexOf( Path.DirectorySeparatorChar ) );

                displayMessage( "Environment Path: " + startPath );
                parseParameter( args );
            }
        }

        private void startSend()
        {
            int processId							= System.Diagnostics.Process.GetCurrentProcess().Id;
            long count								= 0;
            long nowTicks							= 0;
            long lastTicks							= 0;
                          
            // 로그 생성을 위한 변수 설정
            DateTime firstTime						= new DateTime();
            bool isFirst							= true;
            string firstTimeString					= "";
            string endTimeString					= "";
            string puretime							= "";

            initializeTibSender();
            
            if( sendMessage.Length < 1000 ) displayMessage( "Send Message: " + sendMessage );
            else displayMessage( "Message Length: " + sendMessage.Length);

            while( true )
            {
                count++;

                puretime							= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                // Only the first pass records the start. firstTime is parsed back from the
                // formatted string, so its ticks match firstTimeString to the millisecond.
                if (isFirst == true)
                {
                    // 프로그램 구동 시 프로그램 사용시간을 체크
                    firstTime						= DateTime.Parse(puretime);
                    lastTicks						= firstTime.Ticks;
                    firstTimeString					= puretime;
                    isFirst							= false;
                }

                // Tibrv 메시지 정보 Update
                string messageId					= count.ToString();
                // The placeholders are filled for each message. For example, on pass 5 at
                // 10:00:00.123, "[TID]" becomes "5" and "[TIME]" becomes the full timestamp.
                string messageTime					= sendMessage.Replace( "[TIME]", puretime ).Replace( "[TID]", messageId );

                // The return value of Send is not checked, so a failed send still counts toward
                // the limit.
                tibSender.Send( messageTime );
                
                if( isCount )
                {
                    // The count is checked after sending, so upto 3 sends exactly 3 messages,
                    // while upto 0 never breaks.
                    if( sendCount > 0 )
                    {
                        if( count >= sendCount )
                        {
                            endTimeString				= puretime;
                            break;
                        }
                    }
                }
                else
                {
                    nowTicks							= DateTime.Now.Ticks;
                    TimeSpan span						= new TimeSpan(nowTicks - lastTicks);

                    // Example: with upto 2, the loop stops at the first check after more than
                    // 120000 ms have passed since the first send. The message sent on that pass is
                    // included in the count.
                    if (span.TotalMilliseconds > (sendCount * 60 * 1000))
                    {
                        endTimeString					= puretime;
                        break;
                    }
                }

                // The interval is in milliseconds; 0 sends back to back.
                System.Threading.Thread.Sleep( sendInterval );
            }

            // The summary line is written only when the config gives a non-empty application name.
            if( appName.Length > 0 )
            {
                // 지정한 폴더가 없을 시 생성, log 생성
                string logRootPath					= "C:\\LogDir\\TIBSender\\";
                
                if (!Directory.Exists(logRootPath))
                    Directory.CreateDirectory(logRootPath);

                // Files are named by the hour of completion and opened for append, so several runs
                // ending in the same hour share one file.
                string logFilePath					= logRootPath + "TIBSender_" + DateTime.Now.ToString("yyyyMMddHH") + ".log";

                StreamWriter sw = null;

                try
                {
                    // StreamWriter 스트림 사용한다. 파일이 없으면 새로 생성하고, 있으면 이어서 기록한다.
                    sw									= new StreamWriter(logFilePath, true);

                    // The duration is the milliseconds between the first and last send timestamps.
                    // Dividing by 60000 and rounding to one decimal turns 90000 ms into 1.5.
                    double duration						= getDuration(firstTimeString, endTimeString);

                    string message						= string.Format("START_TIME={0}\tEND_TIME={1}\tDURATION(MIN)={2}\tAPPNAME={3}\tEQPID={4}\tSEND={5}",
                                                                        firstTimeString, endTimeString, Math.Round(duration / 1000 / 60, 1),
                                                                        appName, eqpID, count);
                    
                    // sw 에 Strwam을 담은 다음 한 줄씩 append 하고 파일을 Close한다.
                    sw.WriteLine(message);
                }
                catch ( Exception e )
                {
                    System.Console.WriteLine( e.StackTrace );
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
            
            // Pauses five seconds so the output can be read, then exits with -1 even after a
            // normal run.
            System.Threading.Thread.Sleep( 5 * 1000 );
            System.Environment.Exit( -1 );
        }

        private void parseParameter( string[] args )
        {
            string[] argVal							= null;

            // Exactly one argument is accepted, and its comma-separated fields are read by index.
            // Fewer than five fields, or a non-integer in field 2 or 3, throws to Main's catch.
            if( args.Length == 1 )
            {
                string configFileName				= "";
                argVal								= args[0].Split( ',' );

                // Setting the current directory to the executable folder makes relative paths,
                // including ConfigManager's Configuration.xml, resolve there.
                System.Environment.CurrentDirectory	= startPath;

                string receivedParam				= "";
				
                for( int i=0; i<argVal.Length; i++ )
                {
                    receivedParam					= receivedParam + argVal[i] + ",";
                }
                displayMessage( "Parameter: " + receivedParam );
                
                if( Path.IsPathRooted( argVal[1] ) ) configFileName = argVal[1];
                else
                {
                    configFileName					= startPath + Path.DirectorySeparatorChar + argVal[0];
                    
                    displayMessage( "Config File: " + configFileName );
                }
                appId								= int.Parse( argVal[2] );		// 무시됨
                senderId							= int.Parse( argVal[3] );
                // The "00" format pads to at least two digits. Example: prefix "EQ" with sender 3
                // gives eqpID "EQ03".
                eqpID								= argVal[4] + senderId.ToString("00");
                
                if( File.Exists( configFileName ) )
                {
                    parseConfig( configFileName );
                }
                else
                {
                    displayMessage( "[ERROR] The configuration file does not exist." );
                    Console.ReadLine();
                    Environment.Exit( -1 );
                }
            }
            else
            {
                displayMessage( "[ERROR] Parameter is incorrect" + "(args.Length: " + args.Length.ToString() + ")" );
                for( int i=0; i<args.Length; i++ )
                {
                    Console.WriteLine( "\tParameter[{0}]: {1}", i, args[i] );
                }
                Console.ReadLine();
                Environment.Exit( -1 );
            }
        }

        /// <summary>
        /// Values come from named child elements of the root. A missing element or attribute yields
        /// null, the next access throws, and the exception reaches Main's catch.
        /// </summary>
        public void parseConfig( string p_config )
        {
            
            if( p_config!=null )
            {
                XmlDocument xmlDoc					= new XmlDocument();
                xmlDoc.XmlResolver					= null;
                xmlDoc.Load( p_config );
                XmlNode rootNode					= xmlDoc.DocumentElement;
                appName								= rootNode["application"].Attributes["name"].Value;
                testerType							= rootNode["tester"].Attributes["testerType"].Value;
                testerMode							= rootNode["tester"].Attributes["mode"].Value;

                if( testerType.ToUpper().Equals("SENDER") )
                {
                    string sendType					= rootNode["condition"].Attributes["conditionType"].Value;
                    string msgType					= rootNode["message"].Attributes["msgType"].Value;
                    sendMessage						= rootNode["message"].Attributes["msg"].Value;
                    
                    // A conditionType other than COUNT or DURATION keeps isCount at its default of
                    // true.
                    if( sendType.ToUpper() == "COUNT" ) isCount = true;
                    if( sendType.ToUpper() == "DURATION" ) isCount = false;

                    // A msgType other than TEXT or FILE keeps the msg attribute read just above.
                    switch( msgType.ToUpper() )
                    {
						case "TEXT":
                            sendMessage				= rootNode["message"].Attributes["msg"].Value;
                            break;
						case "FILE":
                            string filePathName			= "";
                            string fileName				= rootNode["message"].Attributes["msg"].Value;
                            if( Path.IsPathRooted( fileName ) )
							{
								filePathName			= fileName;
							}
							else
							{
								filePathName			= System.Environment.CurrentDirectory + Path.DirectorySeparatorChar + fileName;
							}
							if( File.Exists( filePathName ) )
                            {
								StreamReader sr				= File.OpenText( fileName );
								string tmpMsg				= sr.ReadToEnd();
								// [EQID] in the file content becomes eqpID, which parseParameter
								// set before this call. TEXT messages get no such replacement.
								sendMessage					= tmpMsg.Replace( "[EQID]", eqpID );
                                sr.Close();
							}
                            else
							{
								displayMessage( "[ERROR] The message file does not exist." );
								Console.ReadLine();
								Environment.Exit( -1 );
							}
                            break;
                    }								

                    targetSubject						= rootNode["tester"].Attributes["subject"].Value;
                    // interval and upto must be integers; a parse error propagates to Main.
                    sendInterval						= int.Parse( rootNode["condition"].Attributes["interval"].Value );
                    sendCount							= long.Parse( rootNode["condition"].Attributes["upto"].Value );

                    tibrvNetwork						= rootNode["tibrv"].Attributes["network"].Value;
                    tibrvServiceNo						= rootNode["tibrv"].Attributes["serviceno"].Value;
                    tibrvDaemon							= rootNode["tibrv"].Attributes["daemon"].Value;
                    tibrvFieldName						= rootNode["tibrv"].Attributes["fieldname"].Value;

                    tibrvAddFieldHash					= new Hashtable();

                    // Every child of the tibrv element must carry name and an integer data
                    // attribute. Each pair becomes an extra integer field on every sent message,
                    // and a repeated name makes Hashtable.Add throw.
                    XmlNodeList additionalFields		= rootNode["tibrv"].ChildNodes;
                    foreach ( XmlNode node in additionalFields )
                    {
                        string name						= node.Attributes["name"].Value;
                        int data						= int.Parse(node.Attributes["data"].Value);

                        tibrvAddFieldHash.Add( name, data );
                    }
                }
                else if( testerType.ToUpper().Equals("RECEIVER") )
                {
                    targetSubject						= rootNode["tester"].Attributes["subject"].Value;
                    // Requests arrive on mySubject with [EQID] replaced by eqpID, so each
                    // equipment number gets its own subject. Replies go out on targetSubject
                    // through the TIBSender.
                    mySubject							= rootNode["tester"].Attributes["mySubject"].Value.Replace( "[EQID]", eqpID );

                    tibrvNetwork						= rootNode["tibrv"].Attributes["network"].Value;
                    tibrvServiceNo						= rootNode["tibrv"].Attributes["serviceno"].Value;
                    tibrvDaemon							= rootNode["tibrv"].Attributes["daemon"].Value;
                    tibrvFieldName						= rootNode["tibrv"].Attributes["fieldname"].Value;
                }
            }
        }

        private void TDispatch()
        {
            // Logs go to a per-equipment folder under the listener log root, built from eqpID.
            tibListenerLogger							= new TIBLogger("C:\\LogDir\\TIBListener\\" + eqpID);
			RecipeManager recipeManager					= new RecipeManager();
			string recvMessage							= "";
			string relatedMessage						= "";
            long count									= 0;

            while( true )
			{
                recvMessage				= "";
                relatedMessage			= "";

                // The queue is polled: Count is tested, then one item is taken per pass, with a 1
                // ms sleep between passes.
                if( recvQueue.Count > 0 )
                {
                    recvMessage			= (string) recvQueue.Dequeue();
                }
                // An empty string taken from the queue is treated as no message and is not
                // counted.
                if( recvMessage != "" )
                {
                    count++;

                    relatedMessage		= recipeManager.getRelatedRecipe( recvMessage );
                    // TRACE mode prints each request and reply and logs the reply; other modes
                    // stay silent.
                    if( testerMode.ToUpper().Equals("TRACE") )
                    {
                        displayMessage( "RECV  : " + getMessageInfo( recvMessage ) );
                    }
                    // An empty reply means that no recipe matched or parsing failed, so nothing is
                    // sent back.
                    if( relatedMessage.Trim() != "" )
					{
                        tibSender.Send( relatedMessage );
                        if( testerMode.ToUpper().Equals("TRACE") )
                        {
                            string displayMsg		= "REPLY : " + getMessageInfo( relatedMessage );
                            displayMessage( displayMsg );
                            tibListenerLogger.writeLog( false, eqpID, "", count, displayMsg );
                        }
					}
                }
                Thread.Sleep( 1 );
            }
        }

        /**
         * TIB Sender 초기화
         */
        private void initializeTibSender()
        {
            // The sender is built only once; startListener also calls this so that the receiver
            // can send replies.
            if( tibSender == null )
            {
                tibSender = new TIBSender();
                tibSender.Subject 							= targetSubject;
                tibSender.Network 							= tibrvNetwork;
                tibSender.ServiceNo							= tibrvServiceNo;
                tibSender.Daemon							= tibrvDaemon;
                tibSender.FieldName							= tibrvFieldName;

                tibSender.TibrvAddField						= tibrvAddFieldHash;
                // The properties must be set before Open, because Open builds the transport from
                // them.
                tibSender.Open();

                displayMessage( "TIB/rv Target Subject  : " + targetSubject );
            }
        }

        /**
         * Receiver 작동 로직, 지정된 Recipe 파일에 설정된 "mysubject"에 대해서만 Subscribe
         */
        private void startListener()
        {
            // Forces Configuration.xml to load now, on the main thread, before any message reaches
            // TDispatch.
            ConfigManager configManager					= ConfigManager.getInstance();
            initializeTibSender();
            
            if( tibListener == null )
            {
                tibListener								= new TIBListener( recvQueue );
                tibListener.Subject						= mySubject;
                tibListener.Network						= tibrvNetwork;
                tibListener.ServiceNo					= tibrvServiceNo;
                tibListener.Daemon						= tibrvDaemon;
                tibListener.FieldName					= tibrvFieldName;

                // Open may end the process if the transport cannot be created.
                tibListener.Open();
                
                displayMessage( "TIB/rv Listener Subject: " + mySubject );
            }
          
            if( dispatchThread == null )
            {
                dispatchThread = new System.Threading.Thread( new System.Threading.ThreadStart( TDispatch ) );
                dispatchThread.Name = "TDispatch";
                dispatchThread.Start();
            }
        }

        /**
         * duration 기간 구하기 (두 날짜 차이, 밀리초)
         */
        private double getDuration(string firstTime, string secondTime)
        {
            // Both strings come from the same yyyy-MM-dd HH:mm:ss.fff format and are parsed back
            // with the current culture.
            return DateTime.Parse(secondTime.Trim()).Subtract(DateTime.Parse(firstTime.Trim())).TotalMilliseconds;
        }

        private void displayMessage( string p_msg )
        {
            Console.WriteLine( DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + p_msg );
        }
        private string getMessageInfo( string p_msg )
        {
            XmlDocument xmlDoc							= new XmlDocument();
            xmlDoc.XmlResolver							= null;
            xmlDoc.LoadXml( p_msg );
            string strNo								= "";
            string fxnNo								= "";
            // The Command text becomes the first field. For EESEAP_ECIDSET, stream and function
            // stay empty, giving "EESEAP_ECIDSET\tS=\tF=".
            string msgId								= xmlDoc.SelectSingleNode( "/Envelop/Header/Command" ).InnerText;
            if( msgId.Trim().ToUpper().Equals("EESEAP_ECIDSET") )
            {
            
            }
            else
            {
                strNo									= xmlDoc.SelectSingleNode( "/Envelop/Body/Service/Secs" ).Attributes["stream"].Value;
                fxnNo									= xmlDoc.SelectSingleNode( "/Envelop/Body/Service/Secs" ).Attributes["function"].Value;
            }

            return msgId + "\tS=" + strNo + "\tF=" + fxnNo ;
        }
        private string getCommandInfo( string p_msg )
        {

            // Blank input returns "" without parsing.
            if( p_msg.Trim() != "" )
            {
                XmlDocument xmlDoc					= new XmlDocument();
                xmlDoc.XmlResolver					= null;
                xmlDoc.LoadXml( p_msg );
                string msgId						= xmlDoc.SelectSingleNode( "/Envelop/Header/Command" ).InnerText;
                
                return msgId;
            }
            else return "";
        }
	}
}
