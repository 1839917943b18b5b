/*
 * Defines the SMTP settings group as ten SettingMetadata entries, each created with defaults in
 * the constructor, held in a readonly field behind an init-only property, and serialized under its
 * JsonPropertyName. GetMetadatas yields them in declaration order, Enabled first and
 * DisableSSLValidation last. The defaults leave the group off ("false"), with placeholder server
 * "smtp.example.com" on port "25" and empty credential and sender fields. DisableSSLValidation is
 * the only entry that has ShowOn, Warning or Hint, and its ShowOn is keyed to both the useSsl and
 * useTls setting paths.
 */
using System.Text.Json.Serialization;

namespace ZaldeTec.Core.SerializationTypes;

public record SMTPSettings : ISettingsGroupMetadata
{
    /// <summary>
    /// Readonly backing fields; the init accessors are their only writers.
    /// </summary>
    private readonly SettingMetadata enabled;
    private readonly SettingMetadata server;
    private readonly SettingMetadata port;
    private readonly SettingMetadata login;
    private readonly SettingMetadata password;
    private readonly SettingMetadata from;
    private readonly SettingMetadata fromName;
    private readonly SettingMetadata useSSL;
    private readonly SettingMetadata useTLS;
    private readonly SettingMetadata disableSSLValidation;

    /// <summary>
    /// A method, so it is not serialized with the properties.
    /// </summary>
    public string Title() => "Настройки SMTP";

    [JsonPropertyName("Enabled")]
    public SettingMetadata Enabled
    {
        get => this.enabled;
        init => this.enabled = value;
    }

    [JsonPropertyName("server")]
    public SettingMetadata Server
    {
        get => this.server;
        init => this.server = value;
    }

    [JsonPropertyName("port")]
    public SettingMetadata Port
    {
        get => this.port;
        init => this.port = value;
    }

    [JsonPropertyName("login")]
    public SettingMetadata Login
    {
        get => this.login;
        init => this.login = value;
    }

    [JsonPropertyName("password")]
    public SettingMetadata Password
    {
        get => this.password;
        init => this.password = value;
    }

    [JsonPropertyName("from")]
    public SettingMetadata From
    {
        get => this.from;
        init => this.from = value;
    }

    [JsonPropertyName("fromName")]
    public SettingMetadata FromName
    {
        get => this.fromName;
        init => this.fromName = value;
    }

    /// <summary>
    /// The JSON names useSsl and useTls differ in casing from the C# properties, and these JSON
    /// spellings are the ones that appear in DisableSSLValidation's ShowOn paths.
    /// </summary>
    [JsonPropertyName("useSsl")]
    public SettingMetadata UseSSL
    {
        get => this.useSSL;
        init => this.useSSL = value;
    }

    [JsonPropertyName("useTls")]
    public SettingMetadata UseTLS
    {
        get => this.useTLS;
        init => this.useTLS = value;
    }

    [JsonPropertyName("disableSslValidation")]
    public SettingMetadata DisableSSLValidation
    {
        get => this.disableSSLValidation;
        init => this.disableSSLValidation = value;
    }

    /// <summary>
    /// The order here matches the field and property declaration order.
    /// </summary>
    public IEnumerable<SettingMetadata> GetMetadatas()
    {
        yield return Enabled;
        yield return Server;
        yield return Port;
        yield return Login;
        yield return Password;
        yield return From;
        yield return FromName;
        yield return UseSSL;
        yield return UseTLS;
        yield return DisableSSLValidation;
    }

    /// <summary>
    /// Every property receives a default here, and an initializer or with-expression may still
    /// replace any of them afterwards.
    /// </summary>
    public SMTPSettings()
    {
        Enabled = new SettingMetadata
        {
            Type = "bool",
            Value = "false",
            Key = "smtp.Enabled",
            Title = "Включено",
            Required = "false"
        };
        Server = new SettingMetadata
        {
            Type = "string",
            Value = "smtp.example.com",
            Key = "smtp.server",
            Title = "Адрес SMTP почтового сервера",
            Required = "true"
        };
        // Min "0" is the only bound given, and the default port "25" is stored as a string.
        Port = new SettingMetadata
        {
            Type = "number",
            Min = "0",
            Value = "25",
            Key = "smtp.port",
            Title = "Порт SMTP почтового сервера",
            Required = "true"
        };
        // Login, From and FromName are Required "true" but default to string.Empty, while Password
        // is Required "false".
        Login = new SettingMetadata
        {
            Type = "string",
            Value = string.Empty,
            Key = "smtp.login",
            Title = "Логин отправителя",
            Required = "true"
        };
        Password = new SettingMetadata
        {
            Type = "password",
            Value = string.Empty,
            Key = "smtp.password",
            Title = "Пароль отправителя",
            Required = "false"
        };
        // Type "email" sets the sender address apart from the plain "string" fields around it.
        From = new SettingMetadata
        {
            Type = "email",
            Value = string.Empty,
            Key = "smtp.from",
            Title = "Адрес отправителя",
            Required = "true"
        };
        FromName = new SettingMetadata
        {
            Type = "string",
            Value = string.Empty,
            Key = "smtp.fromName",
            Title = "Имя отправителя",
            Required = "true"
        };
        // UseSSL and UseTLS are separate bools, each defaulting to "false".
        UseSSL = new SettingMetadata
        {
            Type = "bool",
            Value = "false",
            Key = "smtp.useSsl",
            Title = "Использовать SSL",
            Required = "true"
        };
        UseTLS = new SettingMetadata
        {
            Type = "bool",
            Value = "false",
            Key = "smtp.useTls",
            Title = "Использовать TLS",
            Required = "true"
        };
        // ShowOn lists "true" under both "smtp/settings/useSsl" and "smtp/settings/useTls", each
        // path ending in the JSON name of the matching setting. Each construction parses that
        // literal into a new JsonDocument.
        DisableSSLValidation = new SettingMetadata
        {
            Type = "bool",
            Value = "false",
            Key = "smtp.disableSslValidation",
            Title = "Отключить проверку сертификата",
            Required = "true",
            ShowOn = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonDocument>(
                "{\n  \"smtp/settings/useSsl\": [\n    \"true\"\n  ],\n  \"smtp/settings/useTls\": [\n    \"true\"\n  ]\n}"),
            Warning = "Отключение проверки сертификата может быть связано с повышенными рисками безопасности",
            Hint = "При включении опция позволяет обходить проверку SSL сертификата"
        };
    }
}
