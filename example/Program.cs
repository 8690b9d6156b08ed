using System;
using System.Threading;
using CloudPhoneSystems.Classes;
using CloudPhoneSystems.Interfaces;

namespace Example
{
    /// <summary>
    /// The host's part: creates one provider, prints its events and rings out each number read
    /// from standard input until an empty line or the end of input.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            ICloudPhoneSystem phone;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "lightspeed": phone = new LightSpeedAPI(); break;
                case "nextiva": phone = new NextivaAPI(); break;
                case "ringcentral": phone = new RingCentralAPI(); break;
                default:
                    Console.Error.WriteLine("usage: Example.exe lightspeed|nextiva|ringcentral [login password directNumber]");
                    return 1;
            }
            phone.OnConnect = () => Console.WriteLine("connected");
            phone.OnError = () => Console.WriteLine("error");
            phone.OnNotify = call => Console.WriteLine($"call {call.CallDirection} {call.PhoneNumber} {call.CallerName}");
            string Arg(int i) => args.Length > i ? args[i] : "";
            // A thread of its own, since a message box that Connect shows blocks its thread.
            var connect = new Thread(() => phone.Connect(Arg(1), Arg(2), "", Arg(3), false)) { IsBackground = true };
            connect.SetApartmentState(ApartmentState.STA);
            connect.Start();
            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                phone.RingOut(line);
            phone.Dispose();
            return 0;
        }
    }
}
