/*
 * Holds members used by UI verification runs: a delay that lets layout settle, an error overload
 * that turns a message into an exception, and fields that a verification scope carries between
 * steps.
 */
using System.IO;
using System.Windows;
using Brarivo.Core;

namespace Brarivo.App;

public partial class MainWindow
{
    Task WaitForUi(int ms) => SettleLayoutAsync(ms);

    /// <summary>A validation message, reported like any other failed operation.</summary>
    void Error(string message) => Error(new InvalidDataException(message));

    private sealed partial class UiVerificationScope
    {
        public GridRow typedRow = null!;
        public Guid changed;
        public ReportSlide slide = null!;
        public byte[] pixels = null!;
        public Guid customId;
    }
}
