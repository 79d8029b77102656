// Stand-in for the update manager, the server that updates the scanner from the stored packages.
// It listens on named pipe SMS_DR_UPDATE_CONNECT, reads UpdateConnectClient's 64-byte message
// (message id, character count, UTF-16 FileID), prints "<message id> <FileID>" and answers
// 128 bytes: the message id, then result code 0.
using System;
using System.IO.Pipes;
using System.Text;

namespace UpdateManager
{
    static class Program
    {
        static void Main()
        {
            while (true)
            {
                using (NamedPipeServerStream pipe = new NamedPipeServerStream("SMS_DR_UPDATE_CONNECT", PipeDirection.InOut))
                {
                    pipe.WaitForConnection();
                    byte[] message = new byte[64];
                    int read = 0, n;
                    while (read < message.Length && (n = pipe.Read(message, read, message.Length - read)) > 0)
                    {
                        read += n;
                    }
                    uint id = BitConverter.ToUInt32(message, 0);
                    int length = Math.Min(BitConverter.ToInt32(message, 4), 28);
                    Console.WriteLine("0x{0:X8} {1}", id, Encoding.Unicode.GetString(message, 8, length * 2));
                    Console.Out.Flush();

                    byte[] reply = new byte[128];
                    BitConverter.GetBytes(id).CopyTo(reply, 0);
                    pipe.Write(reply, 0, reply.Length);
                    pipe.Flush();
                }
            }
        }
    }
}
