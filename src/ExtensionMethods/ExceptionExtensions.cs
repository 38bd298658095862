using System;
using System.Collections.Generic;

namespace DALTATOArchitectureBase.ExtensionMethods
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message of the exception and of each inner exception, outermost first.
        /// </summary>
        public static string GetAllMessages(this Exception exception)
        {
            var messages = new List<string>();
            for (var e = exception; e != null; e = e.InnerException) messages.Add(e.Message);
            return string.Join(" --> ", messages);
        }
    }
}
