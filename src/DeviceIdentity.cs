/*
 * Holds the serial, build fingerprint and model a device reports, requires all three to be usable,
 * and compares two identities field by field.
 */
using System.Text.RegularExpressions;

namespace WeltInstaller;

public sealed class DeviceIdentity
{
    public string serial { get; set; }
    public string fingerprint { get; set; }
    public string model { get; set; }

    /// <summary>
    /// The serial must be non-blank, not the literal "unknown" or "null", and contain only letters,
    /// digits, dot, underscore or hyphen. Fingerprint and model need only be non-blank.
    /// </summary>
    public void RequireComplete()
    {
        if (string.IsNullOrWhiteSpace(serial) || serial == "unknown" || serial == "null" ||
            !Regex.IsMatch(serial, @"^[A-Za-z0-9._-]+\z") || string.IsNullOrWhiteSpace(fingerprint) ||
            string.IsNullOrWhiteSpace(model))
            throw new InvalidOperationException("ГУ не сообщила серийный номер, модель или fingerprint. Без проверяемого идентификатора установка и создание восстановления запрещены.");
    }

    /// <summary>
    /// All three fields must match ordinally, and null never matches.
    /// </summary>
    public bool SameAs(DeviceIdentity? other)
    {
        return other != null && serial == other.serial && fingerprint == other.fingerprint && model == other.model;
    }
}
