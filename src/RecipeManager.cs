/*
 * Builds a reply for an incoming XML envelope. It reads the equipment id, the message id and the
 * SECS stream, function and message from the envelope, derives a PPID from them, and fetches the
 * matching recipe text from the ConfigManager singleton. getRelatedRecipe only forwards to
 * parsingObberexMsg. That method returns the recipe with tabs and line breaks removed and its
 * message-id placeholder filled in, or an empty string when any step fails.
 */
using System;
using System.Xml;
using CyteDex.PeakPerformance.EquipmentInterface.SECS;

namespace TIBRVClient
{
	/// <summary>
	/// RecipeManager에 대한 요약 설명입니다.
	/// </summary>
    public class RecipeManager
	{
		public RecipeManager()
		{

		}

		//====================================================================
		// public
		//====================================================================

        // TIB로 수신한 메시지에 대해 XML Recipe에 설정된 정보를 기반으로 응답 메시지를 생성하여 리턴
        public string getRelatedRecipe( string p_message )
        {
            return parsingObberexMsg( p_message );
        }

		//====================================================================
		// private
		//====================================================================
        private string parsingObberexMsg( string p_message )
		{
            try
            {
			    XmlDocument xmlDoc			= new XmlDocument();
			    xmlDoc.XmlResolver			= null;
			    xmlDoc.LoadXml( p_message );

                // SelectSingleNode returns null when a path is absent. A missing Eqp, Message or
                // Secs element therefore throws on the attribute access, and the catch turns that
                // into an empty reply.
                XmlNode curNode				= xmlDoc.SelectSingleNode( "/Envelop/Body/Service/Eqp" );
                string eqpId				= curNode.Attributes["id"].Value;

                curNode						= xmlDoc.SelectSingleNode( "/Envelop/Body/Service/Message" );
                string msgId				= curNode.Attributes["id"].Value;
                
			    curNode						= xmlDoc.SelectSingleNode( "/Envelop/Body/Service/Secs" );
			    string strNo				= curNode.Attributes["stream"].Value;
			    string fxNo					= curNode.Attributes["function"].Value;
			    string message				= curNode.Attributes["message"].Value;			

                // Only stream 7 with function 25 yields a PPID. Other pairs pass an empty PPID,
                // which matches only a recipe stored with an empty ppid.
                string ppId					= this.getPPID( strNo, fxNo, message );
                
                // When no model or recipe matches, getRecipeInfo returns null and this dereference
                // throws, so the caller gets "" and sends nothing. Example: recipe text holding
                // "REPLACE_MESSAGE_ID" with msgId "42" comes back as one line with that token
                // replaced by "42".
                message						= ConfigManager.getInstance().getRecipeInfo( eqpId, strNo, fxNo, ppId ).recipeData.Replace("\t", "").Replace("\r", "").Replace("\n", "").Replace("REPLACE_MESSAGE_ID", msgId);

                return message;
            }
            catch ( Exception ex )
            {
                System.Console.WriteLine( ex.Message );
                System.Console.WriteLine( ex.StackTrace );
            }

            return "";
		}

        /** 
         *  PPID를 파싱해서 리턴
         * */
        private string getPPID( string p_streamNo, string p_functionNo, string p_message )
        {
            string ppId						= "";
            SECSMessage secMsg				= new SECSMessage();
            
            switch ( p_streamNo )
            {
                case "7":
                    switch ( p_functionNo )
                    {
                        // PPGNT
                        case "3":
                            break;
                        // PPRQ
                        case "5":
                            break;
                        // PPBODY
                        case "25":
                            // SECSMessage parses the data string, and Item(0) is taken as the
                            // PPID. A parse error propagates to the catch in parsingObberexMsg.
                            secMsg.Data				= p_message;
                            ppId					= secMsg.Item(0).ToString();          // (SINGLE) : ppid
                            break;
                    }
                    break;
            }

            return ppId;
        }
	}
}
