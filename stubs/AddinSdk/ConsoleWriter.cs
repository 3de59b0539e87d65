// Stand-in for the add-in SDK's console log writer (Evritra.VantageService.Utilities.LogUtil.Writers.ConsoleWriter):
// the logger also writes its lines to the console once Logger.Setup(ConsoleWriter, Level) is called.
using System;

namespace Evritra.VantageService.Utilities.LogUtil.Writers
{
    public class ConsoleWriter
    {
        public void Write(string line)
        {
            Console.WriteLine(line);
        }
    }
}
