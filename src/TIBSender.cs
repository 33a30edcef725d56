/*
 * Publishes string messages to one subject over a Rendezvous network transport. The constructor
 * opens the Rendezvous environment and the finalizer closes it. The property setters must run
 * before Open builds the transport. Send and SendRequest then put the text in a field named by
 * FieldName, and Send also adds each integer from TibrvAddField as its own field. SendRequest
 * blocks for a single reply on the same transport.
 */
using System;
using System.Collections;
using TIBCO.Rendezvous;

namespace TIBRVClient
{
	/// <summary>
	/// TIBSender에 대한 요약 설명입니다.
	/// </summary>
	public class TIBSender
	{
        private string subject				= "";
        private string network				= "";
        private string serviceNo			= "";
        private string daemon				= "";
        private string fieldname			= "";
        private Hashtable rvAddField		= null;
        private Transport transport			= null;

        public TIBSender()
        {
            TIBCO.Rendezvous.Environment.Open();
        } 

        ~TIBSender()
        {
            TIBCO.Rendezvous.Environment.Close();
        }

        public void Open()
        {
            // Uses whatever service, network and daemon were set. A failure here throws to the
            // caller, unlike TIBListener, which exits the process.
            transport = new NetTransport( serviceNo, network, daemon );
        }

        /// <summary>
        /// Returns false on any failure instead of throwing, after printing the error; callers here
        /// ignore the result.
        /// </summary>
        public bool Send( string message )
        {
            try
            {
                TIBCO.Rendezvous.Message msg			= new TIBCO.Rendezvous.Message();
                TIBCO.Rendezvous.Opaque opaque			= new TIBCO.Rendezvous.Opaque();
                opaque.Value								= new byte[] {63};

                msg.SendSubject				= subject;						// java의 subject
                msg.AddField( fieldname, message ); // message(TIBMessage.cpp)의 csMsgFieldName -> "TransactionMessage" java의 msgField

                // Each key in the table becomes an extra field. The values must be boxed ints, as
                // parseConfig stores them, or the cast throws and Send returns false. Hashtable
                // key order is unspecified, so the order of the extra fields can vary.
                if( rvAddField != null )
                {
                    ICollection additional		= rvAddField.Keys;
                    foreach( string key in additional )
                    {
                        msg.AddField( key, (int)rvAddField[key] );
                    }
                }

                // If Open has not been called, transport is null; the resulting exception is
                // caught and Send returns false.
                transport.Send( msg );

                return true;
            }
            catch( Exception ex )
            {
                System.Console.WriteLine( ex.Message );
                return false;         
            }
        }

        /// <summary>
        /// Unlike Send, this attaches no extra integer fields.
        /// </summary>
        public Message SendRequest( string message )
        {
            Message replyMessage				= null;
            try
            {
                TIBCO.Rendezvous.Message msg			= new TIBCO.Rendezvous.Message();
                TIBCO.Rendezvous.Opaque opaque			= new TIBCO.Rendezvous.Opaque();
                opaque.Value							= new byte[] {63};

                msg.SendSubject				= subject;						// java의 subject
                msg.AddField( fieldname, message ); // message(TIBMessage.cpp)의 csMsgFieldName -> "TransactionMessage" java의 msgField

                // Waits up to 10 seconds for a reply; a timeout or any error yields null, an error
                // after printing it.
                replyMessage				= transport.SendRequest( msg, 10.0 );                
            }
            catch( Exception ex )
            {
                System.Console.WriteLine( ex.Message );
            }

            return replyMessage;
        }

        /// <summary>
        /// These setters only store values: Subject and FieldName apply at the next send, and the
        /// others at the next Open.
        /// </summary>
        public string Subject
        {
            get
            {
                return subject;
            }
            set
            {
                subject				= value;
            }
        }

        public string Network
        {
            set
            {
                network				= value;
            }
        }

        public string ServiceNo
        {
            set
            {
                serviceNo			= value;
            }
        }
        
        public string Daemon
        {
            set
            {
                daemon				= value;
            }
        }
        
        public string FieldName
        {
            set
            {
                fieldname			= value;
            }
        }
        
        public Hashtable TibrvAddField
        {
            set
            {
                rvAddField			= value;
            }
        }
	}
}
