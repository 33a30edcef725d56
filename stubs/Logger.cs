// Stand-in for the logger of the utility library, which no registry serves; only the members that
// the project calls. A named log appends each message as a line to its file for the day in its folder
// and goes on in a numbered file once that file reaches the largest size.
using System;
using System.Collections;
using System.IO;

namespace CyteDex.PeakPerformance.Utility.Logger
{
	public enum LogLevel
	{
		DEBUG
	}

	public enum FileCycle
	{
		BY_DAY
	}

	public class LogExecuter
	{
		private class Log
		{
			public string dir;
			public long maxFileSize;
		}

		private static readonly LogExecuter logExecuter	= new LogExecuter();
		private readonly Hashtable logs					= Hashtable.Synchronized( new Hashtable() );

		public static LogExecuter getLogExecuter()
		{
			return logExecuter;
		}

		/// <summary>
		/// Registers the named log in the folder, which is created when missing. The last three
		/// numbers are taken and not used.
		/// </summary>
		public void open( string p_name, string p_dir, short p_level, short p_fileCycle, long p_maxFileSize, int p_option1, int p_option2, short p_option3 )
		{
			Directory.CreateDirectory( p_dir );
			logs[p_name]						= new Log { dir = p_dir, maxFileSize = p_maxFileSize };
		}

		/// <summary>
		/// Appends the message to &lt;name&gt;_yyyyMMdd.log, or to the first of &lt;name&gt;_yyyyMMdd_1.log,
		/// _2 ... that is not full.
		/// </summary>
		public void write( string p_name, string p_message, short p_level )
		{
			Log log								= (Log)logs[p_name];
			lock( log )
			{
				string baseName					= Path.Combine( log.dir, p_name + "_" + DateTime.Now.ToString( "yyyyMMdd" ) );
				string fileName					= baseName + ".log";
				for( int i = 1; File.Exists( fileName ) && new FileInfo( fileName ).Length >= log.maxFileSize; i++ )
				{
					fileName					= baseName + "_" + i + ".log";
				}
				File.AppendAllText( fileName, p_message + System.Environment.NewLine );
			}
		}
	}
}
