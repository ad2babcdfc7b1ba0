/*
 * Serial port exception, made from a message or wrapping another exception under a fixed message.
 */
using System;

namespace SolreVan
{
    public class CommPortException : System.ApplicationException
    {
        public CommPortException(string desc) : base(desc) { }
        public CommPortException(Exception e) :
			base("Receive Thread Exception", e) { }
    }


}
