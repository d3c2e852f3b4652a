/*
 * Client-side WCF message inspector that times each call: it records the local time before a
 * request is sent and writes the elapsed time to the trace listeners when the reply arrives.
 */
using System;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.ServiceModel;

namespace TorviVia.Diagnostics.WCF
{
    //http://msdn.microsoft.com/en-us/library/system.servicemodel.dispatcher.iclientmessageinspector.aspx
    public class PerformanceCounterMessageInspector : IClientMessageInspector
    {
        private class CallDuration
        {
            public DateTime StartDate { get; private set; }

            public CallDuration()
            {
                StartDate = DateTime.Now;
            }
        }

        public PerformanceCounterMessageInspector()
        { }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            CallDuration duration = (CallDuration)correlationState;
            if (duration != null)
            {
                System.Diagnostics.Trace.WriteLine(DateTime.Now - duration.StartDate);
            }
        }

        /// <summary>
        /// WCF hands the object returned here back to AfterReceiveReply as correlationState, which
        /// is how the start time reaches it.
        /// </summary>
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return new CallDuration();
        }
    }

}
