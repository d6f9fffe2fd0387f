/*
 * An exception that carries a State value classifying the failure, such as ConfigurationError,
 * alongside the message.
 */
namespace Microsoft.AzurePercept.Agents.Common
{
    using System;


    public class AgentException : Exception
    {
        public State State { get; set; }

        public AgentException(State state, string message, Exception innerException) : base(message, innerException)
        {
            this.State = state;
        }
        /// <summary>
        /// This constructor leaves State at its default value.
        /// </summary>
        public AgentException()
        {
        }

        public AgentException(State state, string message) : base(message)
        {
            this.State = state;
        }
    }
}
