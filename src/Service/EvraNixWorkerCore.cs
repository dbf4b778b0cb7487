using System;
using EvraNix.Models;
using WelbelioConsole;

namespace EvraNix.Service
{
    public static class EvraNixWorkerCore
    {
        /// <summary>
        /// Reports the execution of an external event on the console log.
        /// </summary>
        public static void SendEventExecutionMessage(EvraNixExternalEvent externalEvent, DateTime startDate, string moduleName, Exception exception)
        {
            $"[{moduleName}] ExternalEvent: {externalEvent.Id}, ExecutionStatus: {externalEvent.ExecutionStatus}, Time: {(DateTime.Now - startDate).TotalMilliseconds} ms, Error: {exception?.Message}".WriteMessage();
        }
    }
}
