using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Networmonitor.Services;

/// <summary>Desenha o ícone da bandeja: um ponto redondo da cor do estado.</summary>
public static class IconRenderer
{
    /// <summary>A cor de "nenhum alvo OK".</summary>
    public static System.Windows.Media.Color Azul { get; } = System.Windows.Media.Color.FromRgb(0x2F, 0x6F, 0xD6);

    /// <summary>Um ícone novo de <paramref name="tamanho"/> px; quem recebe o descarta.</summary>
    public static Icon ToIcon(System.Windows.Media.Color cor, int tamanho)
    {
        using var imagem = new Bitmap(tamanho, tamanho, PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(imagem))
        using (var pincel = new SolidBrush(Color.FromArgb(cor.A, cor.R, cor.G, cor.B)))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            g.FillEllipse(pincel, 1, 1, tamanho - 2, tamanho - 2);
        }

        // FromHandle não é dono do handle: o clone é, e o handle original é liberado aqui.
        var handle = imagem.GetHicon();
        try
        {
            using var temporario = Icon.FromHandle(handle);
            return (Icon)temporario.Clone();
        }
        finally
        {
            DestroyIcon(handle);
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DestroyIcon(IntPtr handle);
}
