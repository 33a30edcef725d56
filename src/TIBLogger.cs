/*
 * Wraps a LogExecuter opened on one log directory and writes timestamped debug lines under the
 * logger name TIBSender. Both constructors open the logger, so writes can follow construction
 * directly. writeLog either joins target, description, count and message into tab-separated fields
 * or passes a plain message through. Both forms go through writeLogFile, which prefixes the local
 * time.
 */
using System;
using CyteDex.PeakPerformance.Utility.Logger;

namespace TIBRVClient
{
	/// <summary>
	/// TIBLogger에 대한 요약 설명입니다.
	/// </summary>
    public class TIBLogger
	{
        private LogExecuter tibLogger	= null;

        public TIBLogger()
        {
            setLogger("C:\\LogDir\\TIBSender\\");
        }

        public TIBLogger( string p_logDir )
        {
            setLogger( p_logDir );
        }

        ~TIBLogger()
        {
            if( this.tibLogger != null )
            {
                
            }
        }

        /**
         *  Logger 초기화
         * */
        private void setLogger(string p_logDir)
        {
            tibLogger					= LogExecuter.getLogExecuter();
        
            // Opens the TIBSender log in p_logDir at debug level with daily file cycling; the
            // remaining numeric arguments are passed straight to open.
            tibLogger.open( "TIBSender", p_logDir, (short)LogLevel.DEBUG, (short)FileCycle.BY_DAY, 10*1024*1024, 1024, 30, 2 );
        }


        /**
         *  대상, 건수 정보를 포함한 로그 기록
         * */
        public void writeLog( bool p_isSender, string p_target, string p_desc, long p_count, string p_msg )
        {
            string logHeader			= "";
        
            // Example: target "EQ01", desc "", count 3 and msg "m" give "EQ01\t\tCount=3\tMsg=m".
            logHeader					= p_target + "\t" + p_desc + "\tCount=" + p_count + "\tMsg=" + p_msg;

            writeLogFile( "TIBSender", logHeader );
        }
        
        /**
         *  단순 로그 메시지 기록
         * */
        public void writeLog( string p_msg )
        {
            writeLogFile( "TIBSender", p_msg );
        }

        private void writeLogFile( string p_loggerName, string p_logMsg )
        {
            string dtstr				= DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            // Each line is stamped with the local time to the millisecond, followed by a tab, and
            // is written at debug level.
            tibLogger.write( p_loggerName, dtstr + "\t" + p_logMsg, (short)LogLevel.DEBUG );		// prefix string추가
        }
	}
}
