namespace Networmonitor.Models;

/// <summary>
/// Motor de banco.
/// </summary>
public enum DbProvider
{
    /// <summary>
    /// Explicit values so stored numbers keep their meaning if members are added.
    /// </summary>
    Firebird   = 1,
    MySql      = 2,
    PostgreSql = 3,
    /// <summary>
    /// Sqlite stands apart from the numbered server engines.
    /// </summary>
    Sqlite     = 99
}
