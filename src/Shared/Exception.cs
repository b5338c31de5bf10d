/*
 * An exception type that keeps a message and its inner cause.
 */
namespace Bralerio.AppServices.Exception
{
    public class Exception : System.Exception
    {
        public Exception(string message, System.Exception inner) : base(message, inner)
        {
        }
    }
}
