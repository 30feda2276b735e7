/*
 * Gives the firm and period prefixes that go into table names, and opens separate SQL connections
 * for reading and for writing.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace Norsatro.LogoYazici;

/// <summary>Firma/dönem + okur/yazar bağlantısı.</summary>
public interface ILogoBaglantiKaynagi
{
    string FirmaOneki { get; }  // "009"
    string DonemOneki { get; }  // "01"

    Task<SqlConnection> OkumaAcAsync(CancellationToken ct);
    Task<SqlConnection> YazmaAcAsync(CancellationToken ct);
}
