/*
 * Names and describes one operation an endpoint accepts.
 */
namespace Microsoft.AzurePercept.Agents.Core.Models
{
    public class Method
    {
        public string Name { get; set; }

        public string Description { get; set; }
    }
}
