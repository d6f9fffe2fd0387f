/*
 * Classifies the outcome of a request. Each value is the HTTP status the start answers with;
 * the states with no HTTP twin take a 5xx status.
 */
namespace Microsoft.AzurePercept.Agents.Common
{
    public enum State
    {
        Ok = 200,
        Created = 201,
        Accepted = 202,
        BadRequest = 400,
        NotAcceptable = 406,
        InternalServerError = 500,
        Unknown = 502,
        ConfigurationError = 503
    }
}
