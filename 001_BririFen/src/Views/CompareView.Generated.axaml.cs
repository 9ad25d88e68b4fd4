// HINT: This file was supplied by the automatic build system.
// For more information, see: https://docs.avaloniaui.net/docs/guides/development-guides/xaml
namespace BririFen.Views {
    partial class CompareView : global::Avalonia.Controls.UserControl {
        /// <summary>
        /// Field references filled by InitializeComponent from the names in the XAML; each is null
        /// until that method runs, or when the name scope lacks the control.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock TitleText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Material.Icons.Avalonia.MaterialIcon LeftIcon;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock LeftText;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.ComboBox ConnectionBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.ComboBox DatabaseBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock CollectionLabel;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.ComboBox CollectionBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock RightInfo;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBox IgnoreBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock FilterLabel;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBox FilterBox;
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        internal global::Avalonia.Controls.TextBlock ErrorText;

        /// <summary>
        /// Loads the markup unless loadXaml is false, then binds every named control through the
        /// name scope. With no name scope found, every field stays null, so the constructors must
        /// not touch them before this call.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "12.1.3.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(bool loadXaml = true) {
            if (loadXaml) {
                global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
            }
            var NameScope = global::Avalonia.Controls.NameScopeExtensions.FindNameScope(this);
            this.TitleText = NameScope?.Find<global::Avalonia.Controls.TextBlock>("TitleText");
            this.LeftIcon = NameScope?.Find<global::Material.Icons.Avalonia.MaterialIcon>("LeftIcon");
            this.LeftText = NameScope?.Find<global::Avalonia.Controls.TextBlock>("LeftText");
            this.ConnectionBox = NameScope?.Find<global::Avalonia.Controls.ComboBox>("ConnectionBox");
            this.DatabaseBox = NameScope?.Find<global::Avalonia.Controls.ComboBox>("DatabaseBox");
            this.CollectionLabel = NameScope?.Find<global::Avalonia.Controls.TextBlock>("CollectionLabel");
            this.CollectionBox = NameScope?.Find<global::Avalonia.Controls.ComboBox>("CollectionBox");
            this.RightInfo = NameScope?.Find<global::Avalonia.Controls.TextBlock>("RightInfo");
            this.IgnoreBox = NameScope?.Find<global::Avalonia.Controls.TextBox>("IgnoreBox");
            this.FilterLabel = NameScope?.Find<global::Avalonia.Controls.TextBlock>("FilterLabel");
            this.FilterBox = NameScope?.Find<global::Avalonia.Controls.TextBox>("FilterBox");
            this.ErrorText = NameScope?.Find<global::Avalonia.Controls.TextBlock>("ErrorText");
        }
    }
}
