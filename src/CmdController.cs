/*
 * Sends one update message to a Test Gateway from the command line: host, message type, order
 * reference, carrier reference, then any extra fields the type needs. It resolves the host to an
 * IPv4 address and connects through TestGateway.CsComms on port 3422. It then builds a data handle
 * with a fixed header, the three reference strings and the type-specific extras. Finally it sends
 * the handle, frees it and closes the socket. Each failure writes a reason to standard error and
 * ends the process with exit code 1.
 */
using System;
using System.Net;
using System.Net.Sockets;

using TestGateway;

namespace CmdController
{
    class CmdController
    {

   /// <summary>
   /// Successful runs print nothing and return normally, giving exit code 0.
   /// </summary>
   static void Main(string[] args)
   {
       // Only the four required arguments are counted here; the extra fields for each message type
       // are checked later by indexing into args.
       if (args.Length < 4)
       {
           Console.Error.WriteLine("Usage: cmdcontroler <hostname (. for current compuer)> <command> <order-ref> <carrier-ref>");
           Environment.Exit(1);
       }

       IPAddress ip;

       // A literal address skips DNS, so a literal IPv6 address reaches the family check below
       // without a lookup.
       if (!IPAddress.TryParse(args[0], out ip))
       {
           IPHostEntry host = null;
           
           string name = args[0];

           if (name == ".")
               name = Dns.GetHostName();

          try
          {
              // Environment.Exit does not return, so host is non-null once this try block is
              // passed.
              host = Dns.GetHostEntry(name);
          }
          catch (Exception ex)
          {
              Console.Error.WriteLine("Error with server address: " + ex.Message);
              Environment.Exit(1);
          }

          bool foundIP = false;

          for (int i=0; i<host.AddressList.Length; i++)
          {
              if (host.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
              {
                  ip = host.AddressList[i];
                  foundIP = true;
              }
          }

          if (!foundIP)
          {
              Console.Error.WriteLine("No IP V4 address could be obtained for this computer");
              Environment.Exit(1);
          }
       }

       // A literal IPv6 address would lose twelve of its sixteen bytes in the packing below.
       if (ip.AddressFamily != AddressFamily.InterNetwork)
       {
           Console.Error.WriteLine("Not an IP V4 address: " + args[0]);
           Environment.Exit(1);
       }

       UInt32 ipNum=0;

       for (int i=3; i>=0; i--)
       {
           ipNum <<= 8;
           ipNum += ip.GetAddressBytes()[i];
       }

       int socket;

       // The port is passed already in network byte order as a 16-bit value. On a little-endian
       // host, 3422 (0x0D5E) becomes 0x5E0D. A non-zero return is an error code that is printed
       // as-is.
       int rval = TestGateway.CsComms.Connect(ipNum, IPAddress.HostToNetworkOrder((short)3422), out socket);

       if (rval != 0)
       {
           Console.Error.WriteLine("Unable to connect to Test Gateway - " + rval);
           Environment.Exit(1);
       }

       // This step follows a successful Connect, so a failure here closes the socket before
       // exiting.
       rval = TestGateway.CsComms.SetNonBlocking(socket);

       if (rval != 0)
       {
           TestGateway.CsComms.CloseSocket(socket);
           socket = 0;
           Console.Error.WriteLine("Unable to connect to Test Gateway - " + rval);
           Environment.Exit(1);
       }

       // Fields are appended in call order, and that order is the packet layout. Any new field
       // must go in the position the receiver reads it from.
       int sendhandle = TestGateway.CsComms.CreateDataHandle();

       TestGateway.CsComms.AddDataInt32(sendhandle, 0);
       TestGateway.CsComms.AddDataString(sendhandle, "UpdateMessage");
       TestGateway.CsComms.AddDataString(sendhandle, args[1]); // Update message type
       TestGateway.CsComms.AddDataString(sendhandle, args[2]); // order reference
       TestGateway.CsComms.AddDataString(sendhandle, args[3]); // carrier reference

       // The type decides how many further arguments follow, from none up to seven. Only the first
       // four arguments are counted up front, so too few extras for a type throws
       // IndexOutOfRangeException, caught below before anything is sent.
       try
       {
           switch (args[1])
           {
               // These types carry no extra fields, so the packet ends with the carrier reference.
               case "Order Pending":
               case "Cancel Pending":
               case "TroubleReport Pending":
               case "TRAmend Pending":
               case "TRCancel Pending":
               case "TroubleReport AppointmentRequired":
               case "Escalate Pending":
                   break;

               // Four extras, args[4] to args[7]. The usage text names them completion_code, code,
               // message and severity for the rejections, and rid, cli, cessation-reason and
               // network-operator-id for UCeaseOrderUpdate Acknowledged. With only six arguments,
               // args[4] and args[5] are appended before args[6] throws.
               case "Order Rejected":
               case "OrderUpdate Rejected":
               case "UCeaseOrderUpdate Acknowledged":
               case "Cancel Rejected":
               case "Amend Rejected":
               case "TroubleReport Rejected":
               case "TRAmend Rejected":
               case "TRCancel Rejected":
               case "Escalate Rejected":
                   TestGateway.CsComms.AddDataString(sendhandle, args[4]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[5]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[6]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[7]);
                   break;

               // One extra, args[4]: notes, a cancel reason or an amend reason, per the usage
               // text.
               case "OrderUpdate Acknowledged":
               case "OrderUpdate Matched":
               case "OrderUpdate Cancelled":
               case "Amend Pending":
                   TestGateway.CsComms.AddDataString(sendhandle, args[4]);
                   break;

               // Two extras: notes and an ECC cost.
               case "OrderUpdate ECCDelay":
                   TestGateway.CsComms.AddDataString(sendhandle, args[4]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[5]);
                   break;

               // Five extras, args[4] to args[8]. For the OrderUpdate types they are notes, date,
               // phone number, address and appointment ref; for the UCease types they are rid,
               // cli, reason, operator id and date.
               case "OrderUpdate Committed":
               case "OrderUpdate Completed":
               case "UCeaseOrderUpdate Committed":
               case "UCeaseOrderUpdate Completed":
                   TestGateway.CsComms.AddDataString(sendhandle, args[4]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[5]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[6]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[7]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[8]);
                   break;


               // Seven extras, args[4] to args[10], the largest count of any type, so at least
               // eleven arguments are needed.
               case "TroubleReport Cleared":
               case "TroubleReport StatusUpdate":
                   TestGateway.CsComms.AddDataString(sendhandle, args[4]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[5]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[6]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[7]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[8]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[9]);
                   TestGateway.CsComms.AddDataString(sendhandle, args[10]);
                   break;

               // The type is matched exactly and case-sensitively, so any other spelling lands
               // here and exits without sending.
               default:
                   Console.Error.WriteLine("Invalid message: " + args[1]);
                   Console.Error.WriteLine("Valid commands are:");
                   Console.Error.WriteLine("\"Order Pending\"");
                   Console.Error.WriteLine("\"Order Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"OrderUpdate Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"OrderUpdate Acknowledged\" Notes");
                   Console.Error.WriteLine("\"OrderUpdate Matched\" Notes");
                   Console.Error.WriteLine("\"OrderUpdate ECCDelay\" Notes ECC-cost");
                   Console.Error.WriteLine("\"OrderUpdate Committed\" notes date phone-number address appointment-ref");
                   Console.Error.WriteLine("\"OrderUpdate Completed\" notes date phone-number address appointment-ref");
                   Console.Error.WriteLine("\"UCeaseOrderUpdate Acknowledged\" rid cli cessation-reason network-operator-id");
                   Console.Error.WriteLine("\"UCeaseOrderUpdate Committed\" rid cli cessation-reason network-operator-id committed-date");
                   Console.Error.WriteLine("\"UCeaseOrderUpdate Completed\" rid cli cessation-reason network-operator-id completed-date");
                   Console.Error.WriteLine("\"OrderUpdate Cancelled\" concel-reason");
                   Console.Error.WriteLine("\"Cancel Pending\"");
                   Console.Error.WriteLine("\"Cancel Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"Amend Pending\" amend-reason");
                   Console.Error.WriteLine("\"Amend Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"TroubleReport Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"TroubleReport Pending\"");
                   Console.Error.WriteLine("\"TRAmend Pending\"");
                   Console.Error.WriteLine("\"TRAmend Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"TRCancel Pending\"");
                   Console.Error.WriteLine("\"TroubleReport Cleared\" mfl notes ri_ref mborc_ref clear-code clear-message charges");
                   Console.Error.WriteLine("\"TroubleReport StatusUpdate\" mfl notes ri_ref mborc_ref clear-code clear-message charges");
                   Console.Error.WriteLine("\"TroubleReport AppointmentRequired\"");
                   Console.Error.WriteLine("\"TRCancel Rejected\" completion_code code message severity");
                   Console.Error.WriteLine("\"Escalate Pending\"");
                   Console.Error.WriteLine("\"Escalate Rejected\" completion_code code message severity");

                   Environment.Exit(1);
                   break;
           }
       }
       catch (IndexOutOfRangeException)
       {
           // Fields already appended for this type stay in the handle, but it is never sent
           // because the process exits here.
           TestGateway.CsComms.CloseSocket(socket);
           Console.Error.WriteLine("Too few fields for message: " + args[1]);
           Environment.Exit(1);
       }

       // Sending happens only after the switch has appended every field for the type.
       rval = TestGateway.CsComms.Send(socket, sendhandle);

       // The handle is freed before rval is checked, so it is released whether or not the send
       // succeeded.
       TestGateway.CsComms.FreeDataSendHandle(sendhandle);

       if (rval != 0)
       {
           Console.Error.WriteLine("Unable to send message to Test Gateway - " + rval);
           Environment.Exit(1);
       }

       // A close failure still exits with code 1, even though the message has already been sent.
       rval = TestGateway.CsComms.CloseSocket(socket);

       if (rval != 0)
       {
           Console.Error.WriteLine("Error closing socket to Test Gateway - " + rval);
           Environment.Exit(1);
       }
   }
  }
}
