/*
 * Shows a password prompt that closes itself after one attempt and leaves the result in
 * IsAuthorized. OK or Enter hashes the typed text with PBKDF2 and compares it with the expected
 * hex hash, and Cancel clears the flag.
 */
using System;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace GaldeRix.App
{
    public partial class MfgModeWindow : Window
    {
        // Only a PBKDF2-SHA256 hash of the password is kept (hex, salt below, 100,000 rounds). The
        // environment variable, where set, holds the hash of another password in its place.
        private const string PasswordHashVariable = "GALDERIX_MFG_PASSWORD_HASH";
        private const string DefaultPasswordHash = "0D9DB17AB9D1B8C459B02A5EC5BBB07BF5FD2DDF783DA3A138BCB9D150F0DE86";
        private static readonly byte[] PasswordSalt = Convert.FromHexString("1F9768347A4EB26C2E19EFDE9678806C");

        public bool IsAuthorized { get; private set; }

        public MfgModeWindow()
        {
            InitializeComponent();
            WireEvents();
            Opened += MfgModeWindow_Opened;
        }

        private void MfgModeWindow_Opened(object? sender, EventArgs e)
        {
            // Posting at Loaded priority puts off the focus call until the controls are loaded, so
            // the caret lands in the password box with any text selected.
            Dispatcher.UIThread.Post(() =>
            {
                PasswordTextBox.Focus();
                PasswordTextBox.SelectAll();
            }, DispatcherPriority.Loaded);
        }

        private void WireEvents()
        {
            OkButton.Click += (_, _) => TryAuthorizeAndClose();
            CancelButton.Click += (_, _) =>
            {
                IsAuthorized = false;
                Close();
            };
            PasswordTextBox.KeyDown += PasswordTextBox_KeyDown;
        }

        private void PasswordTextBox_KeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled keeps it from going on to other handlers once the window
                // starts closing.
                e.Handled = true;
                TryAuthorizeAndClose();
            }
        }

        private void TryAuthorizeAndClose()
        {
            var pw = PasswordTextBox.Text ?? string.Empty;
            // Trim drops whitespace around the variable's value, and the case-insensitive match
            // accepts lowercase hex even though ToHexString yields uppercase.
            var expected = Environment.GetEnvironmentVariable(PasswordHashVariable) ?? DefaultPasswordHash;
            // 32 output bytes become 64 hex characters, the same length as the built-in hash.
            var hash = Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(pw, PasswordSalt, 100_000, HashAlgorithmName.SHA256, 32));
            IsAuthorized = string.Equals(hash, expected.Trim(), StringComparison.OrdinalIgnoreCase);
            // The window closes on every attempt, so a wrong password gives IsAuthorized false
            // with no retry.
            Close();
        }
    }
}
