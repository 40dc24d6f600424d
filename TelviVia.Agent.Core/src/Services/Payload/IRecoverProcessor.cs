/*
 * Declares one setter that passes a CancellationToken to the processor.
 */
using System.Threading;
namespace TelviVia.Agent.Core.Services.Payload
{
    public interface IRecoverProcessor
    {
        void SetCancellationToken(CancellationToken cancellationToken);
    }
}
