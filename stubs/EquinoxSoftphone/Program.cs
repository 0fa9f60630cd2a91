// Stands in for the Galdevia Equinox softphone program: serves its client SDK pipe (Softphone.cs)
// and takes what a person does in the softphone as lines on standard input.
// Usage: EquinoxSoftphone.exe [audio device name]
using System;

namespace EquinoxSoftphone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var softphone = new Softphone(string.Join(" ", args), Console.WriteLine);
            softphone.Start();
            Console.WriteLine("pipe " + softphone.PipeName + ", audio device: " + (softphone.AudioDevice == "" ? "none" : softphone.AudioDevice));
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                softphone.Command(line);
            }
        }
    }
}
