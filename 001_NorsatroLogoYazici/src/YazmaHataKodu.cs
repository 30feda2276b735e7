/*
 * Error codes carried in LogoYazmaHatasi.Kod. SiparisBelgeKurallari throws Surum for version
 * errors and KuralIhlali for key and line-count errors.
 */
namespace Norsatro.LogoYazici;

public static class YazmaHataKodu
{
    public const string KuralIhlali = "LOGO_RULE";

    public const string Kilit = "LOGO_LOCK";

    public const string MukerrerNumara = "LOGO_DUP_NO";

    public const string ZatenAktarilmis = "LOGO_ALREADY";

    public const string YapilandirmaYok = "LOGO_NOT_CONFIGURED";

    public const string Rest = "LOGO_REST";

    public const string Surum = "LOGO_DOC_VERSION";
}
