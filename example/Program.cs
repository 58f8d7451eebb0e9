using System;
using System.Text;
using RalneDor;

// Prints the DTMF digits of each WAV or raw PCM file named on the command line.
class Program
{
    static int Main(string[] args)
    {
        DtmfDetection detector = new DtmfDetection();
        detector.Start();
        int exitCode = 0;
        foreach (string path in args)
        {
            StringBuilder digits = new StringBuilder();
            if (detector.DetectFile(path, digits) == 0)
            {
                Console.WriteLine(path + ": " + digits);
            }
            else
            {
                Console.WriteLine(path + ": cannot be read");
                exitCode = 1;
            }
        }
        detector.Stop();
        detector.FreeMemory();
        return exitCode;
    }
}
