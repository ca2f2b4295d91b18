// Stand-in for the COM host: COM does not run here, so this program creates
// CaSecurityCom and makes the calls that a script or ActiveX host would make.
using System;
using System.Text;
using Talvedex.Security;

namespace Talvedex.Security.Example
{
    class Program
    {
        /// <summary>
        /// Maps the first argument to one CaSecurityCom call and prints its result. It returns 0 on
        /// success and 1 on bad usage or any exception, and the exception's message goes to
        /// standard error.
        /// </summary>
        static int Main(string[] args)
        {
            CaSecurityCom com = new CaSecurityCom();
            try
            {
                // A missing first argument becomes the empty string, which no case matches. Each
                // when guard needs the exact count, e.g. "file" plus three values, so any other
                // count falls to the usage message.
                switch (args.Length > 0 ? args[0] : "")
                {
                    case "file" when args.Length == 4:
                        Console.WriteLine(com.SignEncryptXmlFile(args[1], args[2], args[3]));
                        break;
                    case "data" when args.Length == 4:
                        Console.WriteLine(com.SignEncryptXmlData(args[1], args[2], args[3]));
                        break;
                    case "ws" when args.Length == 4:
                        Console.WriteLine(com.SignEncryptXmlWs(args[1], args[2], args[3]));
                        break;
                    case "decompress" when args.Length == 2:
                        // decompress returns bytes, which are turned into text with
                        // Encoding.Default, the same decoding the tests use before loading a
                        // payload.
                        Console.WriteLine(Encoding.Default.GetString(com.decompress(args[1])));
                        break;
                    default:
                        Console.Error.WriteLine("usage: file PATH SENDER_SERIAL RECEIVER_SERIAL | data XML SENDER_SERIAL RECEIVER_SERIAL | ws XML SENDER_SERIAL RECEIVER_SERIAL | decompress PAYLOAD");
                        return 1;
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            finally
            {
                // Runs on every path, including the usage return and exceptions, so the object is
                // disposed once per run.
                com.Dispose();
            }
        }
    }
}
