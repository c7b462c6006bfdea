/*
 * Runs a console TCP server that answers remote Foo calls and can stream timestamps until a key is
 * pressed. Main registers the Foo handler with the shared method caller, then the helper's
 * callback forwards any message carrying a Foo call to it. A message equal to Start Streaming
 * starts a timer, stored in the state properties under the Timer key, that sends the current time;
 * a send failure disposes it.
 */
using System;
using Newtonsoft.Json.Linq;
using TcpHelperLib;
using System.Threading;
using TestObjectLib;

namespace AsyncSocketServer
{
  class Server
  {
    const int port = 11511;

    const string JSON_CONFIG_FILE = "tcpHelperSettings.json";

    const string TIMER_NAME = "Timer";

    const string START_STREAMING = "Start Streaming";

    static MethodCaller caller = new MethodCaller();

    static void Main(string[] args)
    {
      Console.WriteLine("Async. Socket SERVER");

      caller["Foo"] = (RemoteProcInfo rpi) =>
      {
        object[] pars = rpi.Params;

        JObject jPar3 = pars[2] as JObject;
        // The third argument arrives as a JObject, so Test is rebuilt from its Str and Num values.
        Test test = new Test { Str = jPar3.V<string>("Str"), Num = jPar3.V<int>("Num") };

        return new ProcessingResult
        {
          StringToSendBack = Implementation.Foo((string)pars[0], (double)pars[1], test)
        };
      };

      TcpHelper tcpHelper = new TcpHelper("SVR", (dt, lst, clientWrapper, stateProperties) =>
      {
        RemoteProcInfo rpi = stateProperties.GetRpi("Foo");
        if (rpi != null)
        {
          return caller.ExecuteMethod(rpi);
        }
        else
        {
          if (lst.ToStr() == START_STREAMING)
          {
            async void timerCallback(object c)
            {
              try
              {
                await clientWrapper.SendAsync($"{DateTime.Now}");
                Console.WriteLine($"Streaming remote endpoint: {clientWrapper.RemoteEndPoint}");
              }
              catch (Exception ex)
              {
                (stateProperties[TIMER_NAME] as Timer)?.Dispose();
                stateProperties[TIMER_NAME] = null;
                Console.WriteLine(ex);
              }
            }

            // NOTE: 'c' callback argument could be null...
            stateProperties[TIMER_NAME] = new Timer(timerCallback, null, 1000, 500);
          }
          return null;
        }
      },
      JSON_CONFIG_FILE);
      tcpHelper.Listen(port, null);

      Console.WriteLine("Press any key to quit...");
      Console.ReadKey();

      tcpHelper.Stop();
    }
  }
}
