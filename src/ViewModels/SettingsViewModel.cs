/*
 * Edits the application settings as text fields and check boxes for a dialog. The constructor
 * copies the current settings into the fields, Montar parses and validates them into a new
 * settings record, and SaveAsync saves that record or shows the errors. The dialog closes only
 * through CloseRequested, with true after a successful save and false on cancel.
 */
using System.Globalization;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Networmonitor.Models;
using Networmonitor.Services;

namespace Networmonitor.ViewModels;

public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly SettingsService _settings;

    /// <summary>
    /// Numeric fields stay as raw text until Montar parses them; the constructor fills them with
    /// invariant-culture digits through Txt.
    /// </summary>
    [ObservableProperty] private string _intervalText;
    [ObservableProperty] private string _timeoutText;
    [ObservableProperty] private string _slowText;
    [ObservableProperty] private string _failuresText;

    [ObservableProperty] private bool _alwaysOnTop;
    [ObservableProperty] private bool _minimizeToTray;
    [ObservableProperty] private bool _startWithWindows;
    [ObservableProperty] private bool _notifyOnChange;
    [ObservableProperty] private bool _keepHistory;
    [ObservableProperty] private bool _playSound;

    [ObservableProperty] private string _errorMessage = "";

    public SettingsViewModel(SettingsService settings)
    {
        _settings = settings;
        var s = settings.Current;
        _intervalText = Txt(s.IntervalSeconds);
        _timeoutText = Txt(s.TimeoutMs);
        _slowText = Txt(s.SlowThresholdMs);
        _failuresText = Txt(s.FailuresToRed);
        _alwaysOnTop = s.AlwaysOnTop;
        _minimizeToTray = s.MinimizeToTray;
        _startWithWindows = s.StartWithWindows;
        _notifyOnChange = s.NotifyOnChange;
        _keepHistory = s.KeepHistory;
        _playSound = s.PlaySound;
    }

    /// <summary>Disparado para fechar o diálogo; o argumento indica se foi confirmado.</summary>
    public event EventHandler<bool>? CloseRequested;

    public bool HasError => ErrorMessage.Length > 0;

    /// <summary>
    /// Keeps HasError in step with ErrorMessage, because HasError is computed and raises no change
    /// notice of its own.
    /// </summary>
    partial void OnErrorMessageChanged(string value) => OnPropertyChanged(nameof(HasError));

    /// <summary>Monta um <see cref="AppSettings"/> válido a partir do que foi digitado.</summary>
    public (AppSettings? Settings, IReadOnlyList<string> Errors) Montar()
    {
        var erros = new List<string>();

        // All four fields are parsed before anything is checked, so each bad field adds its own
        // message instead of stopping at the first one.
        int intervalo = Numero(IntervalText, "Intervalo entre verificações", erros);
        int timeout = Numero(TimeoutText, "Tempo limite", erros);
        int lento = Numero(SlowText, "Limite de lentidão", erros);
        int falhas = Numero(FailuresText, "Falhas seguidas", erros);

        if (erros.Count > 0)
        {
            return (null, erros);
        }

        // Builds a copy of the current settings, so any field not edited here keeps its current
        // value.
        var novo = _settings.Current with
        {
            IntervalSeconds = intervalo,
            TimeoutMs = timeout,
            SlowThresholdMs = lento,
            FailuresToRed = falhas,

            AlwaysOnTop = AlwaysOnTop,
            MinimizeToTray = MinimizeToTray,
            StartWithWindows = StartWithWindows,
            NotifyOnChange = NotifyOnChange,
            KeepHistory = KeepHistory,
            PlaySound = PlaySound,
        };

        // Range rules live in Validate; a non-empty result discards the candidate, so the caller
        // gets either settings or errors, never both.
        var validos = novo.Validate();
        return validos.Count > 0 ? (null, validos) : (novo, Array.Empty<string>());
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        var (novo, erros) = Montar();

        if (novo is null)
        {
            // Each message goes on its own line, and the dialog stays open.
            ErrorMessage = string.Join(Environment.NewLine, erros);
            return;
        }

        try
        {
            await _settings.SaveAsync(novo);
            ErrorMessage = "";
            // Raised only after the save completes; an exception instead shows its message and
            // leaves the dialog open.
            CloseRequested?.Invoke(this, true);
        }
        catch (Exception ex)
        {
            ErrorMessage = "Não foi possível salvar: " + ex.Message;
        }
    }

    [RelayCommand]
    private void Cancel() => CloseRequested?.Invoke(this, false);

    private static int Numero(string? texto, string campo, List<string> erros)
    {
        // Example: " 30 " gives 30, while "1.5", "abc", null or "-5" each add an error. The 0
        // returned on failure is never used, because Montar returns early when there are errors.
        if (int.TryParse(texto?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && v >= 0)
        {
            return v;
        }

        erros.Add($"{campo}: informe um número inteiro.");
        return 0;
    }

    private static string Txt(int v) => v.ToString(CultureInfo.InvariantCulture);
}
