/*
 * Builds one TextBlock for a compiled XAML template each time it is called. The block is created
 * inside a context made from the service provider and wrapped in BeginInit/EndInit. Its Text and
 * Width are bound through compiled bindings that read source properties using property-change
 * notification. It then gets a 12-unit left margin and ellipsis trimming.
 */
#pragma warning disable
namespace Dravario.One.Flim.UI;

using Avalonia;
using Avalonia.Controls;
using Dravario.One.UI;
using System;

public partial class FlimView : UserControl, ITabMenus
{
    private partial class XamlClosure_1
    {
        public static System.Object Build_13(global::System.IServiceProvider serviceProvider)
        {
            var context = CreateContext( serviceProvider );
            context.IntermediateRoot = new global::Avalonia.Controls.TextBlock();
            var obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)(obj)).BeginInit();
            var o = (Avalonia.Controls.TextBlock)obj;
            // The TextBlock stays on the context's parent stack while its bindings are provided;
            // the PopParent call further down must balance this push.
            context.PushParent(o);
            var binding = (Avalonia.AvaloniaObject)o;
            var setter = Avalonia.Controls.TextBlock.TextProperty;
            var value_ctor = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.axn(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var provider = context;
            // The target property is set just before ProvideValue so the binding extension knows
            // it is bound to Text, and it is cleared right after so the Width binding does not see
            // a stale target.
            context.ProvideTargetProperty = Avalonia.Controls.TextBlock.TextProperty;
            var value = value_ctor.ProvideValue( provider );
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)(binding)).Bind(setter, ((global::Avalonia.Data.BindingBase)(value)));
            var binding_1 = o;
            var setter_1 = Avalonia.Layout.Layoutable.WidthProperty;
            var value_ctor_1 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.axq(), global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
            var provider_1 = context;
            context.ProvideTargetProperty = Avalonia.Layout.Layoutable.WidthProperty;
            var value_1 = value_ctor_1.ProvideValue( provider_1 );
            context.ProvideTargetProperty = null;
            ((global::Avalonia.AvaloniaObject)(binding_1)).Bind(setter_1, ((global::Avalonia.Data.BindingBase)(value_1)));
            ((global::Avalonia.Layout.Layoutable)(o)).Margin = new global::Avalonia.Thickness(12.0,0.0,0.0,0.0);
            // When the text is wider than the bound Width, it is cut at a character and ends with
            // an ellipsis.
            o.TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)(obj)).EndInit();
            return obj;
        }
    }
}
