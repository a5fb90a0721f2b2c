/*
 * Builds a read-only preview of what a clear operation would touch, using a single open
 * connection. It counts rows in each existing table from ClearTables whose group the options
 * select. It reads the status states and picks a suggested free state from how often each value
 * appears in the stored entity state JSON. It then summarizes ticket dates and open amounts, and
 * lists other user sessions on the same database. Every query here is a SELECT.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;

namespace EvvoBex.Yonetim.Core;

public sealed partial class SambaDb
{
    /// <summary>
    /// Temizlik önizlemesi: seçilen tablolardaki satır sayıları, masa durumları
    /// ve önerilen boş durum, adisyon tarih aralığı, açık adisyonlar ve
    /// veritabanına bağlı diğer oturumlar.
    /// </summary>
    public async Task<ClearPreview> PreviewClearAsync(ClearOptions o, CancellationToken ct)
    {
        var result = new ClearPreview();
        await using SqlConnection connection = await OpenAsync(ct);
        result.Database = connection.Database;
        HashSet<string> existing = await ExistingTablesAsync(connection, null, ct);

        foreach (var (label, table, group) in ClearTables)
        {
            // Tables missing from the database are skipped, as are tables whose group the options
            // exclude, so the count query never targets an absent object.
            if (!existing.Contains(table) || !Included(group, o))
            {
                continue;
            }
            // The table name is bracket-quoted and concatenated because identifiers cannot be
            // passed as parameters.
            await using var countCommand = new SqlCommand("SELECT COUNT_BIG(*) FROM [" + table + "]", connection);
            // The timeout is raised above the 30-second SqlCommand default because COUNT_BIG scans
            // large tables.
            countCommand.CommandTimeout = 120;
            result.Items.Add((label, table, Convert.ToInt64(await countCommand.ExecuteScalarAsync(ct))));
        }

        if (existing.Contains("EntityStateValues") && existing.Contains("States"))
        {
            // Only type-0 states of the 'Status' group are read, and ordering by Id keeps the last
            // fallback for the suggested state stable.
            await using (var statesCommand = new SqlCommand("SELECT Name FROM States WHERE GroupName = 'Status' AND StateType = 0 ORDER BY Id", connection))
            await using (var reader = await statesCommand.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    if (!reader.IsDBNull(0))
                    {
                        result.StatusStates.Add(reader.GetString(0));
                    }
                }
            }

            var usage = new Dictionary<string, int>(StringComparer.Ordinal);
            await using (var valuesCommand = new SqlCommand("SELECT EntityStates FROM EntityStateValues WHERE " + StatusRowFilter, connection))
            await using (var reader = await valuesCommand.ExecuteReaderAsync(ct))
            {
                while (await reader.ReadAsync(ct))
                {
                    // A row whose JSON fails to parse is ignored, so one malformed value does not
                    // abort the whole preview.
                    try
                    {
                        using JsonDocument jsonDocument = JsonDocument.Parse(reader.GetString(0));
                        foreach (JsonElement state in jsonDocument.RootElement.EnumerateArray())
                        {
                            // An array element is counted only when its SN is "Status" and it has
                            // an S value, and empty values are skipped.
                            if (state.TryGetProperty("SN", out JsonElement stateName) && stateName.GetString() == "Status" && state.TryGetProperty("S", out JsonElement stateValue))
                            {
                                string key = stateValue.GetString();
                                if (key != null && key.Length > 0)
                                {
                                    usage[key] = usage.GetValueOrDefault(key) + 1;
                                }
                            }
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
            }

            // The most frequently used value that is a known state wins; with usage
            // {"Dolu":5,"Hazır":3} and both names known, "Dolu" is chosen. Otherwise the first
            // known name from the list is used, then the first state by Id, or null if there are
            // no states.
            result.SuggestedFreeState = usage.OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault(result.StatusStates.Contains)
                ?? new[] { "Hazır", "Available", "Boş" }.FirstOrDefault(result.StatusStates.Contains)
                ?? result.StatusStates.FirstOrDefault();

            // An explicit FreeState overrides the suggestion, and the item is added only when
            // entity states are selected and some non-empty state exists.
            if (o.EntityStates && !string.IsNullOrEmpty(o.FreeState ?? result.SuggestedFreeState))
            {
                await using var statusCountCommand = new SqlCommand("SELECT COUNT_BIG(*) FROM EntityStateValues WHERE " + StatusRowFilter, connection);
                string text = "Masa durumu → \"" + (o.FreeState ?? result.SuggestedFreeState) + "\" (silinmez, sıfırlanır)";
                result.Items.Add((text, "EntityStateValues", Convert.ToInt64(await statusCountCommand.ExecuteScalarAsync(ct))));
            }
        }

        // SUM and MIN/MAX return NULL on an empty table, hence the IsDBNull checks; the open
        // amount is wrapped in ISNULL so GetDecimal never sees NULL.
        await using (var ticketsCommand = new SqlCommand("SELECT MIN([Date]), MAX([Date]), SUM(CASE WHEN IsClosed=0 THEN 1 ELSE 0 END), ISNULL(SUM(CASE WHEN IsClosed=0 THEN RemainingAmount END),0) FROM Tickets", connection))
        await using (var reader = await ticketsCommand.ExecuteReaderAsync(ct))
        {
            if (await reader.ReadAsync(ct))
            {
                result.FirstTicket = reader.IsDBNull(0) ? null : reader.GetDateTime(0);
                result.LastTicket = reader.IsDBNull(1) ? null : reader.GetDateTime(1);
                result.OpenTickets = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                result.OpenAmount = reader.GetDecimal(3);
            }
        }

        try
        {
            // This query leaves out the current session and this application's own connections,
            // and groups the rest by host and program.
            await using var sessionsCommand = new SqlCommand("SELECT ISNULL(s.host_name,'?'), ISNULL(s.program_name,'?'), COUNT(*)\n                FROM sys.dm_exec_sessions s WHERE s.database_id = DB_ID() AND s.session_id <> @@SPID AND s.is_user_process = 1\n                  AND ISNULL(s.program_name,'') NOT LIKE 'EvvoBex Yonetim Merkezi%'\n                GROUP BY s.host_name, s.program_name", connection);
            await using var reader = await sessionsCommand.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                result.OtherSessions.Add($"{reader.GetString(0)} · {reader.GetString(1)} × {reader.GetInt32(2)}");
            }
            result.SessionsVisible = true;
        }
        catch
        {
            // If the session query fails, for example without permission on the view,
            // SessionsVisible tells the caller the list is unknown rather than empty.
            result.SessionsVisible = false;
        }

        return result;
    }
}
