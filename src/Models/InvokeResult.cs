/*
 * Holds an integer status code and optional text from an operation, with named codes for success,
 * failure and delay, and GetNewInstance fills both in one call.
 */
namespace MediaController.Models
{
    using System;
    
    public class InvokeResult
    {
        public static InvokeResult GetNewInstance(int iResultIn, String sResultIn)
        {
            return new InvokeResult() { iResult = iResultIn, sResult = sResultIn };
        }
		
		public const int OK = 0;

		public const int FAILED = (-1);

		public const int Delay = (-2);

        public int iResult = 0;

        public String sResult = null;
    }
}
