using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace JalveLix.App;

/// <summary>
/// A native file picker for choosing a log file (<c>.txt</c> or <c>.gz</c>).
/// </summary>
static class LogFilePicker
{
    /// <returns>The chosen path, or <c>null</c> if the picker was cancelled.</returns>
    public static async Task<string> PickAsync(nint hwnd)
    {
        var picker = new FileOpenPicker();
        // A WinUI 3 desktop picker must be bound to an owner window handle before it is shown.
        InitializeWithWindow.Initialize(picker, hwnd);
        picker.SuggestedStartLocation = PickerLocationId.ComputerFolder;
        picker.FileTypeFilter.Add(".txt");
        picker.FileTypeFilter.Add(".gz");

        var file = await picker.PickSingleFileAsync();
        // A cancelled picker yields no file, so this returns null.
        return file?.Path;
    }
}
