/*
 * Per-request flags that let the success, failure and timeout paths report only the first outcome.
 */
namespace Doubaner.Phone
{
    public class RequestState
    {
        public bool WasFailureOrCompleteInvoked
        {
            get
            {
                return WasCompletedInvoked | WasFailureInvoked;
            }
        }

        public bool WasFailureInvoked { get; set; }

        public bool WasCompletedInvoked { get; set; }
    }
}
