/*
 * Subscribes to one Rendezvous subject and copies a named field of each received message into a
 * queue shared with the caller. The property setters must run before Open, which creates the
 * network transport and then a listener bound to a private Rendezvous queue. A background thread
 * loops dispatching that queue, which raises OnMessageReceived on that thread. Close and Dispose
 * stop the thread and destroy the Rendezvous objects, and each step is guarded so one failure does
 * not skip the rest.
 */
using System;
using System.Collections;
using System.Threading; 
using System.IO;         // filestream

using TIBCO.Rendezvous;

namespace TIBRVClient
{
	/// <summary>
	/// TIBListener에 대한 요약 설명입니다.
	/// </summary>
	[Serializable]
    public class TIBListener
	{
        string subject			= "";
        string network			= "";
        string serviceNo		= "";
        string daemon			= "";
        string fieldName		= "";

        /// <summary>
        /// The caller dequeues from this queue on another thread; the console tester passes a
        /// synchronized queue.
        /// </summary>
        private System.Collections.Queue recvQueue	= null;

        private Transport m_Transport =null;
        private Listener m_Listeners =null;
        private Thread m_DispatchThread = null;
        /// <summary>
        /// Created together with this object, so in the console tester it is built after
        /// initializeTibSender has opened the Rendezvous environment.
        /// </summary>
        private TIBCO.Rendezvous.Queue m_ListenQueue = new TIBCO.Rendezvous.Queue();
        private RecipeManager recipeManager = new RecipeManager();

        public TIBListener( System.Collections.Queue p_recvQueue )
        {
            recvQueue							= p_recvQueue;
        }

        /// <summary>
        /// Runs Dispose on finalization. Every step there has an empty catch because the fields may
        /// already be null or destroyed.
        /// </summary>
        ~TIBListener()
        {
            Dispose();
        }

        protected void Dispose()
        {
            //dispatch 쓰레드 종료
            try
            {
                m_DispatchThread.Abort();
                m_DispatchThread = null;
            }
            catch
            {
            }

            //리스너 소멸
            try
            {                
                if(m_Listeners != null)
                {
                    // The queue and transport reached through the listener are destroyed along
                    // with it. That transport is m_Transport, so the next block destroys it a
                    // second time inside an empty catch.
                    m_Listeners.Queue.Destroy();
                    m_Listeners.Transport.Destroy();
                    m_Listeners.Destroy();
                }
            }
            catch
            {
            }

            //전송채널 소멸
            try
            {
                m_Transport.Destroy();
                m_Transport = null;
            }
            catch
            {
            }
        }
        
        //리스너 지정
        public void Open()
        {
            // 환경 정보와 전송수단을 설정
            CreateTransport();
            CreateListener();
        }

        private void CreateListener()
        {
            // subject starts as "" and is null only if the setter was given null, so an empty
            // subject still reaches the Listener constructor.
            if(subject != null)
            {
                if(m_Listeners == null)
                {
                    try
                    {
                        // The subject may be a wildcard; a failure here releases the transport and
                        // ends in Main's catch.
                        this.m_Listeners = new Listener( m_ListenQueue, m_Transport, subject, null );
                        m_Listeners.MessageReceived += new MessageReceivedEventHandler( OnMessageReceived );

                        // dispatch 쓰레드 시작
                        m_DispatchThread = new System.Threading.Thread( new ThreadStart( Dispatch ) );
                        // The thread starts only after the handler is attached, so no event is
                        // dispatched before OnMessageReceived is hooked up.
                        m_DispatchThread.Start();
                    }
                    catch
                    {
                        Dispose();
                        // A bare throw rethrows the original exception, with its stack, after the
                        // cleanup.
                        throw;
                    }
                }
            }
        }

        private void Dispatch()
        {
            // The loop ends only when Close or Dispose aborts the thread. Errors from a dispatch
            // are dropped so that one failing callback does not stop later messages.
            while( true )
            {
                try
                {
                    // 큐에 들어온 메시지 디스패치
                    m_ListenQueue.Dispatch();
                    System.Threading.Thread.Sleep(0);
                    }
                catch
                {
                }
                System.Threading.Thread.Sleep(5);
            }
        }

        private void CreateTransport()
        {
            try
            {
                // A transport failure disposes and ends the process with exit code 1 instead of
                // throwing, so CreateListener never runs with a null transport.
                m_Transport = new NetTransport( serviceNo, network, daemon );
            }
            catch
            {
                Dispose();
                System.Environment.Exit(1);
            }
        }
        
        // 메시지 수신 감지 성능 향상을 하려면 Wildcard 옵션을 없애야 함
        private void OnMessageReceived( Object listener, MessageReceivedEventArgs messageReceivedEventArgs )
        {
            Message message				= messageReceivedEventArgs.Message;        
            // Runs on the dispatch thread. The field value is enqueued unchanged, and the consumer
            // in the console tester casts each item to string.
            recvQueue.Enqueue( message.GetField(fieldName).Value );           
        }

        /// <summary>
        /// Stops dispatching first, then destroys the transport and then the listener. Unlike
        /// Dispose, it nulls each field, so a later Dispose from the finalizer finds nulls and its
        /// calls land in the empty catches.
        /// </summary>
        public void Close()
        {
            try
            {                
                if ( m_DispatchThread != null )
                {
                    m_DispatchThread.Abort();
                }
            }
            catch
            {
            }
            finally
            {
                m_DispatchThread = null;
            }

            try
            {
                if ( m_Transport != null )
                {
                    m_Transport.Destroy();
                    m_Transport = null;
                }
            }
            catch
            {
            }

            try
            {
                if(m_Listeners != null)
                {
                    m_Listeners.Destroy();
                    m_Listeners = null;
                }
                m_Listeners = null;
            }
            catch ( Exception ex )
            {
                System.Console.WriteLine( ex.Message );
            }
        }

        /// <summary>
        /// These setters only store values; they take effect at the next Open.
        /// </summary>
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                subject					= value;
            }
        }                

        public string Network
        {
            set
            {
                network					= value;
            }
        }

        public string ServiceNo
        {
            set
            {
                serviceNo				= value;
            }
        }
        
        public string Daemon
        {
            set
            {
                daemon					= value;
            }
        }

        public string FieldName
        {
            set
            {
                fieldName				= value;
            }
        }
	}
}
