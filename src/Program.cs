/*
 * Runs the setup, connect, model-query and upload steps in order from the command-line arguments,
 * then prints one result line.
 */
using System;
using System.Linq;
using KUploadConsole.Model;
using System.IO;

namespace KUploadConsole
{
    class Program
    {
        static void Main(string[] args)
        {
            TextWriter _out = Console.Out;
            TextWriter _err = Console.Error;
            // Console output is silenced during the run so that only the result line reaches the
            // console; the saved writers are restored before printing.
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
            if (args != null && args.Count()>0)
            {
                // The default result is the second argument, or "-1" when only one argument is
                // given; a full success replaces it with "1".
                string returnResult = args.Count() > 1 ? args[1] : "-1";
                if (MainModel.Instance.SetParams(args))
                {
                    if (MainModel.Instance.Connect())
                    {
                        if (MainModel.Instance.GetDeviceModelName())
                        {
                            if (MainModel.Instance.Upload())
                            {
                                returnResult = "1";
                            }
                        }
                    }
                }
                Console.SetOut(_out);
                Console.SetError(_err);
                Console.WriteLine(returnResult);
            }
        }
    }
}
