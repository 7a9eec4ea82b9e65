namespace RaidPlayer.Core;

/// <summary>Constantes "root" de la app: la URL base del servidor y el código de acceso (tenant).</summary>
public static class AppConfig
{
    /// <summary>
    /// URL base de la API, cifrada para que no se lea a pelo dentro del .exe
    /// (con un `strings TuApp.exe` no se ve).
    /// </summary>
    public const string BaseUrlEnc = "OkBFFBd/QwVJBFwcYARAFQAeBhkzRFhL";

    /// <summary>La URL base ya descifrada, salvo que RAIDPLAYER_PANEL_URL apunte a otro panel.</summary>
    public static string BaseUrl => Environment.GetEnvironmentVariable("RAIDPLAYER_PANEL_URL") is { Length: > 0 } url ? url : Crypto.Deobf(BaseUrlEnc);

    /// <summary>
    /// El código de acceso (el "tenant" del panel): en claro en TenantCodePlain o cifrado en
    /// TenantCodeEnc (nonce + AES-GCM + base64, clave en <see cref="AppCode"/>).
    /// </summary>
    public const string TenantCodePlain = "TENANT_CODE_PLACEHOLDER";   // vacío = derivar de TenantCodeEnc
    /// <summary>
    /// Used only when TenantCodePlain is blank.
    /// </summary>
    public const string TenantCodeEnc = "WClhLUANC4TuqtKzOnkP/Rs9PTbdmlgMsX5SziPYSgPVcQFd";   // base64(nonce+AES-GCM(código))

    /// <summary>Devuelve "" si no se pudo descifrar.</summary>
    public static string TenantCode
        => string.IsNullOrWhiteSpace(TenantCodePlain) ? AppCode.Decrypt(TenantCodeEnc) : TenantCodePlain;

    /// <summary>Versión de la app, leída del ensamblado (csproj).</summary>
    public static string Version
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is null ? "1.4.5" : $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }
    public const string Platform = "windows";

    /// <summary>
    /// Example: "RaidPlayer/1.4.5 (Windows)".
    /// </summary>
    public static string UserAgent => "RaidPlayer/" + Version + " (Windows)";
}
