/*
 * Collects organization, bank and contact details, checks the required fields, and sends them as a
 * license purchase request on a background thread. While a request is being sent, both buttons are
 * disabled and a flag blocks re-entry. On failure the window stays open and shows the returned
 * message; on success it closes with a true dialog result.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace DataMatrixGenerator.Gui
{
    public partial class PurchaseLicenseWindow : Window
    {
        /// <summary>
        /// Guards BuyButton_Click so that pressing Enter during a send cannot submit a second
        /// request, since the buy button is the default button.
        /// </summary>
        private bool _isSending;
        private readonly string _themeMode;

        public PurchaseLicenseWindow(Window owner, string themeMode)
        {
            InitializeComponent();
            Owner = owner;
            _themeMode = Theme.Normalize(themeMode);
            Theme.Apply(this, _themeMode);
        }

        private async void BuyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isSending)
            {
                return;
            }

            string validationError = Validate();
            if (validationError != null)
            {
                SetStatus(validationError, true);
                return;
            }

            // Every field is trimmed before sending, the optional ones included, so blank optional
            // fields go out as empty strings.
            LicensePurchaseRequest purchase = new LicensePurchaseRequest
            {
                Organization = OrganizationTextBox.Text.Trim(),
                TaxNumber = TaxNumberTextBox.Text.Trim(),
                LegalAddress = LegalAddressTextBox.Text.Trim(),
                BankAccount = BankAccountTextBox.Text.Trim(),
                BankName = BankNameTextBox.Text.Trim(),
                BankCode = BankCodeTextBox.Text.Trim(),
                ContactPerson = ContactPersonTextBox.Text.Trim(),
                Email = EmailTextBox.Text.Trim(),
                Phone = PhoneTextBox.Text.Trim(),
                Comment = CommentTextBox.Text.Trim()
            };

            SetSendingState(true);
            SetStatus("Отправка заявки на сервер лицензирования...", false);

            LicenseRequestResult result = await Task.Run(delegate
            {
                return GeneratorService.SendLicenseRequest(purchase);
            });

            SetSendingState(false);

            // On failure the form keeps its input, so the user can correct it and send again.
            if (!result.IsSent)
            {
                SetStatus(result.Message, true);
                AppMessageDialog.ShowInfo(this, "Купить лицензию", result.Message, AppMessageKind.Warning, _themeMode);
                return;
            }

            AppMessageDialog.ShowInfo(this, "Купить лицензию", result.Message, AppMessageKind.Info, _themeMode);
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Returns the message of the first rule that fails, or null when the form is valid. The
        /// checks run in on-screen order, so only one problem is reported at a time.
        /// </summary>
        private string Validate()
        {
            if (string.IsNullOrWhiteSpace(OrganizationTextBox.Text))
            {
                return "Укажите организацию.";
            }
            if (string.IsNullOrWhiteSpace(TaxNumberTextBox.Text))
            {
                return "Укажите УНП.";
            }
            if (string.IsNullOrWhiteSpace(ContactPersonTextBox.Text))
            {
                return "Укажите контактное лицо.";
            }

            string email = EmailTextBox.Text.Trim();
            // IndexOf('@') <= 0 rejects both a missing '@' (index -1) and an '@' at the start
            // (index 0), and EndsWith rejects an '@' at the end. So "a@b" passes, while "@b",
            // "ab@" and "ab" all fail.
            if (string.IsNullOrWhiteSpace(email) || email.IndexOf('@') <= 0 || email.EndsWith("@"))
            {
                return "Укажите корректный email — на него придёт счёт.";
            }

            return null;
        }

        private void SetSendingState(bool isSending)
        {
            _isSending = isSending;
            BuyButton.IsEnabled = !isSending;
            CancelButton.IsEnabled = !isSending;
            // A null override gives each control its own cursor back.
            Mouse.OverrideCursor = isSending ? Cursors.Wait : null;
        }

        private void SetStatus(string message, bool isError)
        {
            StatusTextBlock.Text = message;
            StatusTextBlock.Foreground = Theme.GetBrush(this, isError ? "DangerBrush" : "TextSecondaryBrush");
        }
    }
}
