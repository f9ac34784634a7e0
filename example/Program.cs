/*
 * Connects to the VistA server at the address and port given as the first two arguments. It runs
 * one RPC named by the third argument, passing any further arguments as its parameters. It prints
 * the raw reply or the fault text, and prints each connection-state change as it is raised.
 */
using System;
using System.Linq;
using System.Net;

using gov.va.med.vbecs.DAL.VistALink.Client;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary;
using gov.va.med.vbecs.DAL.VistALink.OpenLibrary.Messages;

namespace Example
{
    /// <summary>
    /// Connects to a VistA server, sends one RPC and prints its reply: Example ADDRESS PORT RPC [PARAMETER...]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            VistALinkClientConnection connection = new VistALinkClientConnection(new ServerConnectionInfo(IPAddress.Parse(args[0]), int.Parse(args[1])));
            connection.ConnectionStateChanged += (sender, e) => Console.WriteLine("ConnectionStateChanged: IsAvailable=" + e.IsAvailable);
            connection.Connect();
            try
            {
                // The cast assumes the reply is an RPC response; with exactly three arguments,
                // Skip(3) gives an empty array, so the RPC is sent with no parameters.
                RpcResponseMessage reply = (RpcResponseMessage)connection.SendReceiveMessage(new RpcRequestMessage(new RpcRequest(args[2], args.Skip(3).ToArray())));
                Console.WriteLine("Reply: " + reply.RawRpcResult);
            }
            catch (VistALinkFaultException e)
            {
                Console.WriteLine("Fault: " + e.Message);
            }
            connection.Close();
        }
    }
}
