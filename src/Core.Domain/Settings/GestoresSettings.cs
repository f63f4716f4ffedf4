/*
 * Gestores connection and branch settings. ToConnectionString builds a PostgreSQL connection
 * string from Host, Port, Database, Username and Password only, so ConnectionXmlPath, Branch and
 * CadastroBranch never reach it.
 */
using Npgsql;

namespace Core.Domain.Settings;

public sealed record GestoresSettings
{
    public string ConnectionXmlPath { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; }
    public string Database { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
    public int Branch { get; init; }
    public int CadastroBranch { get; init; }

    public string ToConnectionString()
    {
        return new NpgsqlConnectionStringBuilder
        {
            Host = Host,
            Port = Port,
            Database = Database,
            Username = Username,
            Password = Password,
        }.ConnectionString;
    }
}
