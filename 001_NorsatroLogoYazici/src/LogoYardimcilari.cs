/*
 * Static helpers that read from Logo SQL tables: a currency-code map, the firm's reporting
 * currency, exchange rates, main unit codes, and an order fiche's GUID and number. Methods that
 * take an ILogoBaglantiKaynagi open and dispose their own read connection, while KurAsync and
 * RaporlamaDoviziAsync use the caller's connection and optional transaction. Every prefix put into
 * a table name passes through Onek, which allows digits only, because the prefix is part of the
 * SQL text and not a parameter. Failed lookups fall back to defaults with a logged warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Norsatro.LogoYazici;

public static class LogoYardimcilari
{
    /// <summary>
    /// Trims and upper-cases the code before matching, so " eur " gives 20. Null, empty or any
    /// unlisted code gives 0, which callers such as BelgeSurumu.Gerekli treat as no foreign
    /// currency.
    /// </summary>
    public static int ParaBirimiKodu(string? currency)
    {
        return currency?.Trim().ToUpperInvariant() switch
        {
            "USD" => 1,
            "GBP" => 17,
            "EUR" => 20,
            _ => 0,
        };
    }

    /// <summary>
    /// The firm number is the prefix parsed as an int, so "009" matches NR = 9. A non-numeric
    /// prefix throws FormatException, which is not caught here. A missing row or NULL value falls
    /// back to 1, the USD code in ParaBirimiKodu.
    /// </summary>
    public static async Task<short> RaporlamaDoviziAsync(SqlConnection conn, string fp,
        SqlTransaction? tx, ILogger log, CancellationToken ct)
    {
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "SELECT TOP 1 FIRMREPCURR FROM L_CAPIFIRM WHERE NR = @nr";
            cmd.Parameters.AddWithValue("@nr", int.Parse(fp));
            var value = await cmd.ExecuteScalarAsync(ct);
            if (value is null or DBNull)
            {
                log.LogWarning("L_CAPIFIRM'de firma {Fp} yok; raporlama dövizi USD varsayıldı.", fp);
                return 1;
            }
            return Convert.ToInt16(value);
        }
        catch (SqlException e) when (e.Number is 207 or 208)
        {
            log.LogWarning(e, "L_CAPIFIRM okunamadı (eski Tiger); raporlama dövizi USD varsayıldı.");
            return 1;
        }
    }

    /// <summary>
    /// A reporting currency of 0 or less returns 0 without reading rates. Otherwise this returns
    /// only Kur from KurAsync, which is 0 unless a rate exists dated exactly on tarih.
    /// </summary>
    public static async Task<decimal> RaporlamaKuruAsync(ILogoBaglantiKaynagi kaynak,
        DateTime tarih, int sutun, ILogger log, CancellationToken ct)
    {
        await using var conn = await kaynak.OkumaAcAsync(ct);
        var raporPb = await RaporlamaDoviziAsync(conn, kaynak.FirmaOneki, null, log, ct);
        return raporPb <= 0 ? 0m : (await KurAsync(conn, kaynak.FirmaOneki, raporPb, tarih, sutun, null,
            log, ct)).Kur;
    }

    /// <summary>
    /// İşlem tarihindeki efektif kur ile en son yayımlanan kuru birlikte verir.
    /// </summary>
    public static async Task<LogoFisUyumu.KurBilgisi> KurAsync(SqlConnection conn, string fp,
        short crType, DateTime tarih, int sutun, SqlTransaction? tx, ILogger log, CancellationToken ct)
    {
        // sutun becomes part of the column name RATES{sutun}, so this check keeps the SQL to
        // RATES1..RATES4. It sits before the try, so the exception reaches the caller.
        if (sutun is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(sutun), sutun, "Kur sütunu 1..4");

        try
        {
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // Takes the newest row on or before the date with a positive rate in the chosen
            // column. A non-digit prefix makes Onek throw inside the try, so it ends as a warning
            // and a zero result.
            cmd.CommandText =
                $"SELECT TOP 1 DATE_, RATES{sutun} FROM LG_EXCHANGE_{Onek(fp)} " +
                $"WHERE CRTYPE = @crType AND DATE_ <= @tarih AND RATES{sutun} > 0 ORDER BY DATE_ DESC";
            cmd.Parameters.AddWithValue("@crType", crType);
            // DATE_ is compared in the form LogoFisUyumu.LogoTarihi produces. The read below
            // converts it back with LogoTarihiCoz.
            cmd.Parameters.AddWithValue("@tarih", LogoFisUyumu.LogoTarihi(tarih));

            using var rd = await cmd.ExecuteReaderAsync(ct);
            if (!await rd.ReadAsync(ct)) return new LogoFisUyumu.KurBilgisi(0m, null, 0m);

            var sonKurTarihi = LogoFisUyumu.LogoTarihiCoz(Convert.ToInt32(rd.GetValue(0)));
            var kur = Convert.ToDecimal(rd.GetValue(1));
            // Only the time-free date is compared. If the newest positive rate is from the day
            // before tarih, the effective rate is 0, but that rate and its date are still
            // returned.
            return sonKurTarihi == tarih.Date
                ? new LogoFisUyumu.KurBilgisi(kur, sonKurTarihi, kur)
                : new LogoFisUyumu.KurBilgisi(0m, sonKurTarihi, kur);
        }
        catch (InvalidOperationException)
        {
            throw;
        }
        catch (Exception e)
        {
            log.LogWarning(e, "LG_EXCHANGE_{Fp}'den kur okunamadı (CRTYPE={CrType}). REPORTRATE=0 ile devam.", fp, crType);
            return new LogoFisUyumu.KurBilgisi(0m, null, 0m);
        }
    }

    /// <summary>
    /// Same as KurAsync, but on its own read connection, which is disposed on return.
    /// </summary>
    public static async Task<LogoFisUyumu.KurBilgisi> GunlukKurAsync(ILogoBaglantiKaynagi kaynak, short currCode,
        DateTime tarih, int sutun, ILogger log, CancellationToken ct)
    {
        await using var conn = await kaynak.OkumaAcAsync(ct);
        return await KurAsync(conn, kaynak.FirmaOneki, currCode, tarih, sutun, null, log, ct);
    }

    /// <summary>
    /// Keys compare case-insensitively, but Distinct is case-sensitive. So "abc" and "ABC" are both
    /// queried, and the later result overwrites the earlier one. Codes found in neither table are
    /// absent from the map. Each code costs one or two queries on one shared connection.
    /// </summary>
    public static async Task<Dictionary<string, string>> BirimKodlariAsync(
        ILogoBaglantiKaynagi kaynak, IEnumerable<string> itemCodes, CancellationToken ct)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var codes = itemCodes.Where(c => !string.IsNullOrEmpty(c)).Distinct().ToList();
        if (codes.Count == 0) return result;

        await using var conn = await kaynak.OkumaAcAsync(ct);
        var fp = Onek(kaynak.FirmaOneki);

        foreach (var code in codes)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"""
                SELECT UNL.CODE AS UNIT_CODE
                FROM LG_{fp}_ITEMS i
                INNER JOIN LG_{fp}_UNITSETF UNF ON i.UNITSETREF = UNF.LOGICALREF
                INNER JOIN LG_{fp}_UNITSETL UNL ON UNF.LOGICALREF = UNL.UNITSETREF AND UNL.MAINUNIT = 1
                WHERE i.CODE = @code
                """;
            cmd.Parameters.AddWithValue("@code", code);
            var raw = await cmd.ExecuteScalarAsync(ct);
            // When no item card gives a main unit, service cards with CARDTYPE = 1 are tried under
            // the same code.
            if (raw is null or DBNull)
            {
                using var svc = conn.CreateCommand();
                svc.CommandText = $"""
                    SELECT UNL.CODE AS UNIT_CODE
                    FROM LG_{fp}_SRVCARD s
                    INNER JOIN LG_{fp}_UNITSETF UNF ON s.UNITSETREF = UNF.LOGICALREF
                    INNER JOIN LG_{fp}_UNITSETL UNL ON UNF.LOGICALREF = UNL.UNITSETREF AND UNL.MAINUNIT = 1
                    WHERE s.CODE = @code AND s.CARDTYPE = 1
                    """;
                svc.Parameters.AddWithValue("@code", code);
                raw = await svc.ExecuteScalarAsync(ct);
            }
            if (raw is not null and not DBNull) result[code] = raw.ToString()!.Trim();
        }
        return result;
    }

    /// <summary>
    /// Reads from the firm-and-period ORFICHE table. Returns null when no row exists or GUID is
    /// NULL.
    /// </summary>
    public static async Task<string?> FisGuidAsync(ILogoBaglantiKaynagi kaynak, int logoRef, CancellationToken ct)
    {
        await using var conn = await kaynak.OkumaAcAsync(ct);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = $"SELECT GUID FROM LG_{Onek(kaynak.FirmaOneki)}_{Onek(kaynak.DonemOneki)}_ORFICHE WHERE LOGICALREF = @ref";
        cmd.Parameters.AddWithValue("@ref", logoRef);
        var value = await cmd.ExecuteScalarAsync(ct);
        return value is null or DBNull ? null : value.ToString()!.Trim();
    }

    /// <summary>
    /// Prefers FICHENO from the database. When there is no row, the value is NULL, or any exception
    /// occurs (the exception is logged), it returns the logoNumber it was given.
    /// </summary>
    public static async Task<string?> FisNumarasiDbdenAsync(ILogoBaglantiKaynagi kaynak, int logoRef,
        string? logoNumber, ILogger log, CancellationToken ct)
    {
        try
        {
            await using var conn = await kaynak.OkumaAcAsync(ct);
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"SELECT FICHENO FROM LG_{Onek(kaynak.FirmaOneki)}_{Onek(kaynak.DonemOneki)}_ORFICHE WHERE LOGICALREF = @ref";
            cmd.Parameters.AddWithValue("@ref", logoRef);
            var raw = await cmd.ExecuteScalarAsync(ct);
            if (raw is not null and not DBNull) return raw.ToString()!.Trim();
        }
        catch (Exception e)
        {
            log.LogWarning(e, "Logo sipariş numarası DB'den okunamadı (REF={LogoRef})", logoRef);
        }
        return logoNumber;
    }

    /// <summary>
    /// Removes anything shaped like a tag, without decoding entities. For example, "&lt;p&gt; Hi
    /// &lt;/p&gt;" gives "Hi". Input that is all tags or whitespace gives null.
    /// </summary>
    public static string? HtmlTemizle(string? html)
    {
        if (string.IsNullOrEmpty(html)) return null;
        var plain = Regex.Replace(html, @"<[^>]+>", "").Trim();
        return plain.Length > 0 ? plain : null;
    }

    /// <summary>
    /// "009" passes, while "" or "09a" throws ArgumentException. This keeps interpolated table
    /// names to digits.
    /// </summary>
    private static string Onek(string? onek)
    {
        if (string.IsNullOrEmpty(onek) || !Regex.IsMatch(onek, "^[0-9]+$"))
            throw new ArgumentException("Firma/dönem öneki yalnız rakamlardan oluşmalı.", nameof(onek));
        return onek;
    }
}
