// Part of the small working replacement of the app's web API server: stand-in for the SMS gateway.
using System;

namespace ApiServer
{
    public static class Sms
    {
        public static void Send(string phone, string text)
        {
            Console.WriteLine("SMS to " + phone + ": " + text);
        }
    }
}
