/*
 * Thrown by the parsers for malformed property lines and unknown sections.
 */
using System;
namespace UpgradeV3
{
	
	public class SyntaxErrorException:System.ApplicationException
	{
		
		public SyntaxErrorException():base()
		{
		}
		
		public SyntaxErrorException(System.String s):base(s)
		{
		}
	}
}
