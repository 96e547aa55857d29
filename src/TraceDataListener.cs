using System;
using System.Diagnostics;

namespace vStripsStart
{
    // Hands what is traced to the updater, which sends it to the hub as trace data under traceId.
    class TraceDataListener : TraceListener
    {
        private readonly string _traceId;
        private readonly UpdaterBase _updater;

        public TraceDataListener(string traceId, UpdaterBase updater)
        {
            _traceId = traceId;
            _updater = updater;
        }

        public override void Write(string message)
        {
            _updater.SendTraceData(_traceId, message);
        }

        public override void WriteLine(string message)
        {
            Write(message + Environment.NewLine);
        }
    }
}
