/*
 * Exception type for fatal errors, whose three constructors pass straight to Exception.
 */
using System;

namespace LTSysDef
{
	public class LTFatalErrorException : Exception
	{
		public LTFatalErrorException()
			: base()
		{
		}
		public LTFatalErrorException(string msg)
			: base(msg)
		{
		}
		public LTFatalErrorException(string msg, Exception ex)
			: base(msg, ex)
		{
		}
	}
}
