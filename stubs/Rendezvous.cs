// Stand-in for the TIBCO Rendezvous .NET library, which no registry serves; only the members that the
// project calls. It is a small working message bus between the processes of this machine, with no
// daemon: a transport sends each message as one UDP datagram to the loopback broadcast address on its
// service port, and every transport of this machine that has a listener on that port receives it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace TIBCO.Rendezvous
{
	/// <summary>
	/// Nothing to prepare or free for a loopback bus.
	/// </summary>
	public static class Environment
	{
		public static void Open()
		{
		}

		public static void Close()
		{
		}
	}

	public class Opaque
	{
		public byte[] Value { get; set; }
	}

	public class MessageField
	{
		internal string Name;

		public object Value { get; internal set; }
	}

	public class Message
	{
		private readonly List<MessageField> fields	= new List<MessageField>();

		public string SendSubject { get; set; }

		public string ReplySubject { get; set; }

		public void AddField( string p_name, string p_value )
		{
			fields.Add( new MessageField { Name = p_name, Value = p_value } );
		}

		public void AddField( string p_name, int p_value )
		{
			fields.Add( new MessageField { Name = p_name, Value = p_value } );
		}

		/// <summary>
		/// A field that is not there gives null.
		/// </summary>
		public MessageField GetField( string p_name )
		{
			return fields.Find( field => field.Name == p_name );
		}

		internal byte[] ToBytes()
		{
			MemoryStream stream					= new MemoryStream();
			BinaryWriter writer					= new BinaryWriter( stream );
			writer.Write( SendSubject ?? "" );
			writer.Write( ReplySubject ?? "" );
			writer.Write( fields.Count );
			foreach( MessageField field in fields )
			{
				writer.Write( field.Name );
				writer.Write( field.Value is int );
				if( field.Value is int ) writer.Write( (int)field.Value );
				else writer.Write( (string)field.Value );
			}
			return stream.ToArray();
		}

		internal static Message FromBytes( byte[] p_data, int p_length )
		{
			BinaryReader reader					= new BinaryReader( new MemoryStream( p_data, 0, p_length ) );
			Message message						= new Message { SendSubject = reader.ReadString() };
			string replySubject					= reader.ReadString();
			message.ReplySubject				= replySubject == "" ? null : replySubject;
			for( int count = reader.ReadInt32(); count > 0; count-- )
			{
				string name						= reader.ReadString();
				if( reader.ReadBoolean() ) message.AddField( name, reader.ReadInt32() );
				else message.AddField( name, reader.ReadString() );
			}
			return message;
		}
	}

	public class Transport
	{
		private static readonly IPAddress BROADCAST	= IPAddress.Parse( "127.255.255.255" );

		private readonly int port;
		private readonly UdpClient sender			= new UdpClient();
		private readonly List<Listener> listeners	= new List<Listener>();
		private Socket receiver						= null;

		protected Transport( int p_port )
		{
			port								= p_port;
			sender.EnableBroadcast				= true;
		}

		/// <summary>
		/// A message too large for one datagram throws.
		/// </summary>
		public void Send( Message p_message )
		{
			byte[] data							= p_message.ToBytes();
			sender.Send( data, data.Length, new IPEndPoint( BROADCAST, port ) );
		}

		/// <summary>
		/// Sends the message with a fresh inbox as its reply subject and returns the first message
		/// that arrives on the inbox within the timeout (seconds), else null.
		/// </summary>
		public Message SendRequest( Message p_message, double p_timeout )
		{
			Queue inbox							= new Queue();
			string inboxSubject					= "_INBOX." + Guid.NewGuid().ToString( "N" );
			Listener listener					= new Listener( inbox, this, inboxSubject, null );
			Message reply						= null;
			listener.MessageReceived			+= ( source, e ) => reply = e.Message;
			try
			{
				p_message.ReplySubject			= inboxSubject;
				Send( p_message );
				inbox.Dispatch( (int)( p_timeout * 1000 ) );
			}
			finally
			{
				listener.Destroy();
			}
			return reply;
		}

		public void Destroy()
		{
			sender.Close();
			lock( listeners )
			{
				if( receiver != null ) receiver.Close();
			}
		}

		/// <summary>
		/// The first listener binds the transport to the service port and starts receiving.
		/// </summary>
		internal void Add( Listener p_listener )
		{
			lock( listeners )
			{
				if( receiver == null )
				{
					receiver					= new Socket( AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp );
					receiver.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true );
					receiver.Bind( new IPEndPoint( BROADCAST, port ) );
					Thread thread				= new Thread( Receive );
					thread.IsBackground			= true;
					thread.Start( receiver );
				}
				listeners.Add( p_listener );
			}
		}

		internal void Remove( Listener p_listener )
		{
			lock( listeners )
			{
				listeners.Remove( p_listener );
			}
		}

		private void Receive( object p_socket )
		{
			byte[] buffer						= new byte[65536];
			try
			{
				while( true )
				{
					int length					= ( (Socket)p_socket ).Receive( buffer );
					Message message;
					try
					{
						message					= Message.FromBytes( buffer, length );
					}
					catch( IOException )
					{
						continue;				// not a message of this bus
					}
					lock( listeners )
					{
						foreach( Listener listener in listeners )
						{
							if( listener.Matches( message.SendSubject ) ) listener.Queue.Post( listener, message );
						}
					}
				}
			}
			catch( SocketException )
			{
			}
			catch( ObjectDisposedException )
			{
			}
		}
	}

	/// <summary>
	/// The service is the UDP port (empty: 7500); network and daemon are taken and not used.
	/// </summary>
	public class NetTransport : Transport
	{
		public NetTransport( string p_service, string p_network, string p_daemon )
			: base( string.IsNullOrEmpty( p_service ) ? 7500 : int.Parse( p_service ) )
		{
		}
	}

	public delegate void MessageReceivedEventHandler( object listener, MessageReceivedEventArgs messageReceivedEventArgs );

	public class MessageReceivedEventArgs : EventArgs
	{
		public Message Message { get; internal set; }
	}

	/// <summary>
	/// Puts each received message whose subject matches its own onto its queue. Subjects are
	/// dot-separated; "*" matches one element and "&gt;" as the last element one or more.
	/// </summary>
	public class Listener
	{
		private readonly string[] subject;

		public event MessageReceivedEventHandler MessageReceived;

		public Queue Queue { get; private set; }

		public Transport Transport { get; private set; }

		public Listener( Queue p_queue, Transport p_transport, string p_subject, object p_closure )
		{
			Queue								= p_queue;
			Transport							= p_transport;
			subject								= p_subject.Split( '.' );
			p_transport.Add( this );
		}

		public void Destroy()
		{
			Transport.Remove( this );
		}

		internal bool Matches( string p_subject )
		{
			string[] elements					= p_subject.Split( '.' );
			for( int i = 0; i < subject.Length; i++ )
			{
				if( subject[i] == ">" && i == subject.Length - 1 ) return elements.Length > i;
				if( i >= elements.Length || ( subject[i] != "*" && subject[i] != elements[i] ) ) return false;
			}
			return elements.Length == subject.Length;
		}

		internal void Raise( Message p_message )
		{
			MessageReceivedEventHandler handler	= MessageReceived;
			if( handler != null ) handler( this, new MessageReceivedEventArgs { Message = p_message } );
		}
	}

	public class Queue
	{
		private readonly Queue<KeyValuePair<Listener, Message>> events	= new Queue<KeyValuePair<Listener, Message>>();

		/// <summary>
		/// Blocks until one event is waiting and raises it on the calling thread.
		/// </summary>
		public void Dispatch()
		{
			Dispatch( Timeout.Infinite );
		}

		/// <summary>
		/// As Dispatch, waiting at most the given milliseconds; false when no event came.
		/// </summary>
		internal bool Dispatch( int p_timeout )
		{
			KeyValuePair<Listener, Message> next;
			lock( events )
			{
				while( events.Count == 0 )
				{
					if( !Monitor.Wait( events, p_timeout ) ) return false;
				}
				next							= events.Dequeue();
			}
			next.Key.Raise( next.Value );
			return true;
		}

		public void Destroy()
		{
			lock( events )
			{
				events.Clear();
			}
		}

		internal void Post( Listener p_listener, Message p_message )
		{
			lock( events )
			{
				events.Enqueue( new KeyValuePair<Listener, Message>( p_listener, p_message ) );
				Monitor.Pulse( events );
			}
		}
	}
}
