/*
 * An exception that carries only a message, with no inner exception.
 */
using System;

namespace NORRAROClient.Exceptions
{
    public class CyvoVexException : Exception
    {
        public CyvoVexException(string message) : base(message)
        {
        }
    }
}
