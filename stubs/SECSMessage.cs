// Stand-in for the SECS message class of the equipment interface library, which no registry serves;
// only the members that the project calls. It parses a SECS message body written as SML text, such as
// <A 'RCP001'> or <L[2] <A 'RCP001'> <U4 3>>, into its items.
using System;
using System.Collections.Generic;

namespace CyteDex.PeakPerformance.EquipmentInterface.SECS
{
	public class SECSMessage
	{
		private SECSItem body					= null;

		/// <summary>
		/// The message body as SML text.
		/// </summary>
		public string Data
		{
			set
			{
				int position					= 0;
				body							= SECSItem.Parse( value, ref position );
			}
		}

		/// <summary>
		/// A list body gives its element at the index; any other body is item 0 itself.
		/// </summary>
		public SECSItem Item( int p_index )
		{
			return ( body.Items ?? new List<SECSItem> { body } )[p_index];
		}
	}

	/// <summary>
	/// One item of a SECS message: a list of items, or a value whose text ToString gives (an ASCII
	/// item without its quotes, the numbers of a numeric item as written).
	/// </summary>
	public class SECSItem
	{
		internal List<SECSItem> Items			= null;
		private string value					= "";

		public override string ToString()
		{
			return value;
		}

		// <TYPE[count] content>: the count is implied by the content and skipped.
		internal static SECSItem Parse( string p_sml, ref int p_position )
		{
			SECSItem item						= new SECSItem();
			p_position							= p_sml.IndexOf( '<', p_position );
			if( p_position < 0 ) throw new FormatException( "SECS item expected: " + p_sml );
			int end								= p_position + 1;
			while( end < p_sml.Length && char.IsLetterOrDigit( p_sml[end] ) ) end++;
			string type							= p_sml.Substring( p_position + 1, end - p_position - 1 ).ToUpper();
			if( end < p_sml.Length && p_sml[end] == '[' ) end = p_sml.IndexOf( ']', end ) + 1;
			p_position							= SkipSpaces( p_sml, end );

			if( type == "L" )
			{
				item.Items						= new List<SECSItem>();
				while( p_sml[p_position] == '<' )
				{
					item.Items.Add( Parse( p_sml, ref p_position ) );
					p_position					= SkipSpaces( p_sml, p_position );
				}
			}
			else if( type == "A" && ( p_sml[p_position] == '\'' || p_sml[p_position] == '"' ) )
			{
				int close						= p_sml.IndexOf( p_sml[p_position], p_position + 1 );
				item.value						= p_sml.Substring( p_position + 1, close - p_position - 1 );
				p_position						= SkipSpaces( p_sml, close + 1 );
			}
			else
			{
				int close						= p_sml.IndexOf( '>', p_position );
				item.value						= p_sml.Substring( p_position, close - p_position ).Trim();
				p_position						= close;
			}

			if( p_sml[p_position] != '>' ) throw new FormatException( "'>' expected at " + p_position + ": " + p_sml );
			p_position++;
			return item;
		}

		private static int SkipSpaces( string p_sml, int p_position )
		{
			while( p_position < p_sml.Length && char.IsWhiteSpace( p_sml[p_position] ) ) p_position++;
			return p_position;
		}
	}
}
