/*
 * Thrown by DataConnection when its connection field is null.
 */
using System;

namespace DorvaRa.Core.Exceptions 
{
    public class NoDbConnectException : Exception
    {
        public NoDbConnectException() : base("No Db connected")
        {
        }
	}
}
