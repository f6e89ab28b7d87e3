/*
 * Drives an account-activation page where the user enters a company PIN and an activation code,
 * and a confirm command sends both to the server. Parameters[0] holds the activation link id as a
 * Guid string. Parameters[1] holds a flag that means sign-up when it reads "True" in any case, and
 * in that mode ShowCompanyPin is false. Each input setter recomputes AllowRegister, and the view
 * can use it to gate the confirm command.
 */
using System;
using Autofac;
using Velvobex.Portable.Commands;
using Velvobex.Portable.Infrastructure;
using Velvobex.Portable.Models;
using Velvobex.Portable.Model.Api;
using Velvobex.Portable.UI;

namespace Velvobex.Portable.Model.ViewModel
{
    /// <summary>
    /// View model for the "activate account" page.
    /// </summary>
    public class ConfirmRegisterViewModel : BaseViewModel
    {
        private readonly IPageService _pageService;
        private string _companyPin;
        private string _activationCode;
        private bool _isSignUp;

        public ConfirmRegisterViewModel(ILifetimeScope lifetime, IPageService pageService)
            : base(lifetime.Resolve<IDispatcherService>(), lifetime)
        {
            _pageService = pageService;
            PageTitle = "Confirm Register";
        }

        protected override void OnInitialize()
        {
            // Null or short Parameters give false, as does any value other than "true" in any
            // letter case; for example "TRUE" gives true and "yes" gives false.
            _isSignUp = (Parameters != null) && Parameters.Length > 1 && Parameters[1] != null && Parameters[1].Equals(bool.TrueString, StringComparison.OrdinalIgnoreCase);
        }

        protected override void OnDataBound()
        {
        }

        protected override void OnConfigureMenu()
        {
        }

        public bool AllowRegister { get; set; }

        public String CompanyPin
        {
            get
            {
                return _companyPin;
            }
            set
            {
                _companyPin = value;
                EnableConfirm();
            }
        }

        public String ActivationCode
        {
            get
            {
                return _activationCode;
            }
            set
            {
                _activationCode = value;
                EnableConfirm();
            }
        }

        public bool ShowCompanyPin => !_isSignUp;

        private void EnableConfirm()
        {
            // Both inputs must be non-empty, so PIN "1234" with an empty code gives false; the
            // change is announced explicitly because AllowRegister is an auto-property.
            AllowRegister = !String.IsNullOrEmpty(_companyPin) && !String.IsNullOrEmpty(_activationCode);

            RaisePropertyChanged(() => AllowRegister);
        }

        /// <summary>
        /// The property builds a new RelayCommand each time it is read.
        /// </summary>
        public System.Windows.Input.ICommand ConfirmCommand => new RelayCommand(async () =>
        {
            // AllowRegister and IsWorking are set before the awaited server call, and IsWorking is
            // cleared once the response arrives.
            AllowRegister = false;
            IsWorking = true;

            // Guid.Parse throws if Parameters[0] is not a valid Guid string, and it does so before
            // any request is sent.
            var request = new ActivateAccountRequest
            {
                ConfirmModel = new ConfirmRegisterModel
                {
                    ActivationCode = ActivationCode,
                    CompanyPin = CompanyPin,
                    ActivationLinkId = Guid.Parse(Parameters[0])
                }
            };

            var response = await ServerSecurityApi.ActivateAccount(request);

            IsWorking = false;

            // The success handling runs inside the callback passed to ShowMessage, so on failure
            // the message is shown and the page stays open.
            _pageService.ShowMessage(response.Message, () =>
            {
                if (response.Success)
                {
                    // Stores the raw Parameters[1] string, which is the same sign-up flag read in
                    // OnInitialize.
                    SettingRepository.SetSetting("RegisteredUser", Parameters[1]);

                    if (_isSignUp)
                    {
                        // Assumes the response in sign-up mode is a SignUpResponseModel; the cast
                        // throws if it is not.
                        SettingRepository.SetSetting("ActivatedCustomerReference", ((SignUpResponseModel)response).ProvisionReference);
                    }

                    NavigationService.GoBack();
                }
            });
        });

        /// <summary>
        /// Cancel returns to the previous page without calling the server.
        /// </summary>
        public System.Windows.Input.ICommand CancelCommand => new RelayCommand(() =>
        {
            AllowRegister = false;
            IsWorking = true;

            NavigationService.GoBack();
        });
    }
}
