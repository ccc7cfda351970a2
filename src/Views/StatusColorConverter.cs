using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using Networmonitor.Models;

namespace Networmonitor.Views;

/// <summary>
/// Cores semânticas de status. Mapeadas fora da paleta de marca,
/// para não conflitar com a direção visual aprovada.
/// </summary>
public sealed class StatusColorConverter : IValueConverter
{
    // Mesmo pincel para todas as linhas que tocam o mesmo estado: antes cada
    // access recriava o SolidColorBrush, e no Virtualizing.Recycling os filtros
    // e scrolls refaziam bindings nas linhas recicladas e alocavam tudo de novo.
    private static readonly Dictionary<(HostStatus Status, string Part), Brush> Cache = Montar();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Any value that is not a HostStatus uses the enum's default value, so the lookup still
        // finds a brush.
        var status = value is HostStatus s ? s : default;
        var parte = parameter as string ?? "Dot";
        // An unknown parameter other than Dot, Text or Back throws KeyNotFoundException, since
        // only those three parts are cached.
        return Cache[(status, parte)];
    }

    public static Color CorPrincipal(HostStatus s) => s switch
    {
        HostStatus.Online => Color.FromRgb(0x1F, 0x9D, 0x55),
        HostStatus.Atencao => Color.FromRgb(0xE0, 0xA1, 0x00),
        HostStatus.SemAcesso => Color.FromRgb(0xD6, 0x45, 0x45),
        _ => Color.FromRgb(0x8A, 0x94, 0xA3)
    };

    private static Color CorTexto(HostStatus s) => s switch
    {
        HostStatus.Online => Color.FromRgb(0x14, 0x6B, 0x3A),
        HostStatus.Atencao => Color.FromRgb(0x7A, 0x56, 0x00),
        HostStatus.SemAcesso => Color.FromRgb(0xA3, 0x2B, 0x2B),
        _ => Color.FromRgb(0x4F, 0x5A, 0x6B)
    };

    private static Dictionary<(HostStatus, string), Brush> Montar()
    {
        var dicionario = new Dictionary<(HostStatus, string), Brush>();
        foreach (var status in Enum.GetValues<HostStatus>())
        {
            var principal = CorPrincipal(status);
            dicionario[(status, "Dot")] = Congelar(new SolidColorBrush(principal));
            dicionario[(status, "Text")] = Congelar(new SolidColorBrush(CorTexto(status)));
            // Alpha 38 of 255 is about 15% opacity of the main colour, used as a light background
            // tint.
            dicionario[(status, "Back")] = Congelar(new SolidColorBrush(Color.FromArgb(38, principal.R, principal.G, principal.B)));
        }
        return dicionario;
    }

    private static Brush Congelar(Brush brush)
    {
        // Frozen brushes cannot be changed and can be shared across threads, which the static
        // cache shared by every row relies on.
        brush.Freeze();
        return brush;
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
