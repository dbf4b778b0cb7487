using Elastic.Apm;
using Elastic.Apm.Api;

namespace EvraNix.Service
{
    /// <summary>
    /// Tracing through the Elastic APM agent; with no APM server the agent only drops what it
    /// cannot send.
    /// </summary>
    public class EvraNixApmService
    {
        public ITransaction StartTransaction(string name)
        {
            return Agent.Tracer.StartTransaction(name, "scheduled");
        }

        /// <summary>
        /// Span on the current transaction; null when there is none.
        /// </summary>
        public ISpan StartSpan(string name, string type)
        {
            return Agent.Tracer.CurrentTransaction?.StartSpan(name, type);
        }

        public void SetLabelOnTransaction(ITransaction transaction, string key, string value)
        {
            transaction?.SetLabel(key, value);
        }
    }
}
