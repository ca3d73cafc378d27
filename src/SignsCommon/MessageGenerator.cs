using System;

namespace SignsCommon
{
    // Do not change/adjust any names. Generic definition that can be used by other applications
    public class MessageGenerator
    {
        /// <summary>
        /// Strategy holder: how messages reach the user depends on the supplied implementation.
        /// </summary>
        private IMessageGenerator action = null;

        public MessageGenerator(IMessageGenerator concreteAction)
        {
            action = concreteAction;
        }

        public void SendMessageToUser(string message)
        {
            // Throws if constructed with null.
            this.action.SendMessage(message);
        }

        public void SendExceptionToUser(Exception ex)
        {
            this.action.SendExceptionMessage(ex);
        }
    }

    // Do not change any Interface names. Generic definition that can be used by other applications
    public interface IMessageGenerator
    {
        void SendMessage(string message);
        void SendExceptionMessage(Exception ex);
    }
}
