// Stand-in for the server process behind the named pipe "OfcServerNamePipe", a host program
// that is not rebuilt here: it takes one connection after another and prints each message,
// read in CMsgSerializer's layout (name, version, then the int values).
// Usage: mono PipeServer.exe
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;

namespace PipeServer
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Pipe server stand-in: listening on OfcServerNamePipe");
            NamedPipeServerStream pipe = Listen();
            while (true)
            {
                pipe.WaitForConnection();
                // the next instance keeps the pipe open for clients that come meanwhile
                NamedPipeServerStream next = Listen();
                using (pipe)
                {
                    BinaryReader reader = new BinaryReader(pipe);
                    try
                    {
                        string name = reader.ReadString();
                        int version = reader.ReadInt32();
                        var values = new List<string>();
                        for (byte[] value = reader.ReadBytes(4); value.Length == 4; value = reader.ReadBytes(4))
                        {
                            values.Add(BitConverter.ToInt32(value, 0).ToString());
                        }
                        Console.WriteLine("{0} version {1}: {2}", name, version, String.Join(", ", values.ToArray()));
                    }
                    catch (EndOfStreamException)
                    {
                        Console.WriteLine("incomplete message");
                    }
                }
                pipe = next;
            }
        }

        private static NamedPipeServerStream Listen()
        {
            return new NamedPipeServerStream("OfcServerNamePipe", PipeDirection.In, NamedPipeServerStream.MaxAllowedServerInstances);
        }
    }
}
