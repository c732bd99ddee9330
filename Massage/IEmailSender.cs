/*
 * Contract to send an email through given server credentials, reporting the outcome to a bool
 * callback.
 */
using System;

namespace Massage
{
    public interface IEmailSender
    {
        void Send(string usr, string pwd, string stmp, int port, string title, string body, string from, string to, Action<bool> callback);
    }
}
