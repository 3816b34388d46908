/*
 * Holds the per-domain state for one row of the bulk lookup table. The display strings raise
 * PropertyChanged on every set, even when the value is unchanged, so bound cells refresh as
 * results arrive. ExpiresInDays, SslProblem and Available are plain properties that raise no
 * notification. Domain is fixed when the row is created.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace PelleRia.UI;

/// <summary>One row in the bulk lookup table.</summary>
public sealed class BulkRow : INotifyPropertyChanged
{
    public BulkRow(string domain) { Domain = domain; }
    public string Domain { get; }
    /// <summary>
    /// A new row shows "Waiting" with every other column empty until results are filled in.
    /// </summary>
    private string _status = "Waiting", _registrar = "", _expires = "", _ssl = "", _site = "", _email = "", _health = "";
    public string Status { get => _status; set { _status = value; Changed(nameof(Status)); } }
    public string Registrar { get => _registrar; set { _registrar = value; Changed(nameof(Registrar)); } }
    public string Expires { get => _expires; set { _expires = value; Changed(nameof(Expires)); } }
    public string Ssl { get => _ssl; set { _ssl = value; Changed(nameof(Ssl)); } }
    public string Site { get => _site; set { _site = value; Changed(nameof(Site)); } }
    public string Email { get => _email; set { _email = value; Changed(nameof(Email)); } }
    public int? ExpiresInDays { get; set; }
    public bool SslProblem { get; set; }
    public bool Available { get; set; }
    public string Health { get => _health; set { _health = value; Changed(nameof(Health)); } }
    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Every setter passes nameof explicitly, and with no subscribers the invoke is skipped.
    /// </summary>
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
