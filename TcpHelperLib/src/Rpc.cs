using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TcpHelperLib
{
    public class ProcessingResult
    {
        public string StringToSendBack { get; set; }
    }

    /// <summary>A remote call: the method's name and its arguments.</summary>
    public class RemoteProcInfo
    {
        public string MethodName { get; set; }

        public object[] Params { get; set; }
    }

    public static class Proxy
    {
        public static string ToJson(string methodName, params object[] args) =>
            JsonConvert.SerializeObject(new RemoteProcInfo { MethodName = methodName, Params = args });
    }

    /// <summary>Runs the function registered under a call's method name.</summary>
    public class MethodCaller : Dictionary<string, Func<RemoteProcInfo, ProcessingResult>>
    {
        public ProcessingResult ExecuteMethod(RemoteProcInfo rpi) => this[rpi.MethodName](rpi);
    }

    /// <summary>The state of one link, kept across its messages.</summary>
    public class StateProperties : ConcurrentDictionary<string, object>
    {
        internal string Message;

        /// <summary>The message being handled as a call of that method, else null.</summary>
        public RemoteProcInfo GetRpi(string methodName)
        {
            try
            {
                RemoteProcInfo rpi = JsonConvert.DeserializeObject<RemoteProcInfo>(Message);
                return rpi?.MethodName == methodName ? rpi : null;
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public static class Extensions
    {
        public static string ToStr(this List<byte> bytes) => Encoding.UTF8.GetString(bytes.ToArray());

        public static T V<T>(this JObject obj, string name) => obj.Value<T>(name);
    }
}
