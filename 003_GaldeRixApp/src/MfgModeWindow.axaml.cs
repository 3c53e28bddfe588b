using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace GaldeRix.App
{
    public class MfgModeWindow : Window
    {
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        internal TextBox PasswordTextBox;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        internal Button CancelButton;
        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        internal Button OkButton;

        public bool IsAuthorized { get; private set; }

        public MfgModeWindow()
        {
            InitializeComponent();
            WireEvents();
            Opened += MfgModeWindow_Opened;
        }

        private void MfgModeWindow_Opened(object? sender, EventArgs e)
        {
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
                e.Handled = true;
                TryAuthorizeAndClose();
            }
        }

        private void TryAuthorizeAndClose()
        {
            var pw = PasswordTextBox.Text ?? string.Empty;
            IsAuthorized = string.Equals(pw, "zennevel", StringComparison.Ordinal);
            Close();
        }

        [System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.1.3.0")]
        [ExcludeFromCodeCoverage]
        public void InitializeComponent(bool loadXaml = true)
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }

            global::Avalonia.Controls.INameScope __nameScope = Avalonia.Controls.NameScopeExtensions.FindNameScope((global::Avalonia.LogicalTree.ILogical)this);
            PasswordTextBox = (object)__nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<Avalonia.Controls.TextBox>(__nameScope, "PasswordTextBox") : null;
            CancelButton = (object)__nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<Avalonia.Controls.Button>(__nameScope, "CancelButton") : null;
            OkButton = (object)__nameScope != null ? global::Avalonia.Controls.NameScopeExtensions.Find<Avalonia.Controls.Button>(__nameScope, "OkButton") : null;
        }
    }
}
