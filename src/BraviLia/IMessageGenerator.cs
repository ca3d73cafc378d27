/*
 * Contract for reporting plain text messages and exceptions to an output.
 */
using System;

namespace BraviLia {
    public interface IMessageGenerator {
        void SendMessage(string message);
        void SendExceptionMessage(Exception ex);
    }
}
