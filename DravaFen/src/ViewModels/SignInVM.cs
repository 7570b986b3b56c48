using GalaSoft.MvvmLight;
using DravaFen.Services;

namespace DravaFen.ViewModels
{
    /// <summary>
    /// The sign-in view's model: the stream login of this machine and the user sign-in.
    /// </summary>
    public class SignInVM : ObservableObject
    {
        private readonly StreamLogInService streamLogInService;
        private readonly SignInService signInService;

        public SignInVM(StreamLogInService streamLogInService, SignInService signInService)
        {
            this.streamLogInService = streamLogInService;
            this.signInService = signInService;
        }
    }
}
