/*
 * Exception carrying only a message, raised when a requested record is missing.
 */
namespace Oblatix.ManicTime.Server
{
    public class NotFoundException : Exception
    {
        public NotFoundException(string message) : base(message)
        {
        }
    }
}
