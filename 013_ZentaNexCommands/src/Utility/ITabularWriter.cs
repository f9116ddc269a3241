/*
 * Declares a disposable, asynchronous writer that fills named tables field by field, record by
 * record.
 */
using System;
using System.Threading.Tasks;

namespace ZentaNex.Commands.Utility;

public interface ITabularWriter : IDisposable
{
    void AddTable(string name);

    void WriteField(string tableName, string value);

    Task NextRecordAsync(string tableName);

    Task FinishAsync();
}
