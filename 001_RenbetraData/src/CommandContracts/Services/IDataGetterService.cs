using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// Gets data columns out of the parquet file for a records page that needs to show item values.
/// </summary>
public interface IDataGetterService {

  /// <summary>
  /// Get a column of strongly typed results.
  /// </summary>
  /// <typeparam name="T">The type of the column elements.</typeparam>
  /// <param name="column">A reference to the column by position, used when columnName is omitted.</param>
  /// <param name="columnName">The null column name when getting a column by position, not null when getting a column by name.</param>
  /// <param name="start">The start position of the first row.</param>
  /// <param name="length">How many to read.</param>
  /// <returns>The array of column objects.</returns>
  Task<T[]> GetColumnAsync<T>(int column, string columnName, long start, long length);

  /// <summary>
  /// Get a column of untyped or dynamically typed results.
  /// </summary>
  /// <param name="column">A reference to the column by position, used when columnName is omitted.</param>
  /// <param name="columnName">The null column name when getting a column by position, not null when getting a column by name.</param>
  /// <param name="start">The start position of the first row.</param>
  /// <param name="length">How many to read.</param>
  /// <param name="valueType">The CLR type of the values, whether or not nullable.</param>
  /// <param name="nullable">If null values should be allowed during the conversion from the parquet file data to the required object types.</param>
  /// <returns>An array of objects.</returns>
  Task<object[]> GetColumnObjectsAsync(int column, string? columnName, long start, long length, Type valueType, bool nullable);

  /// <summary>
  /// Hand the reader the names of the columns about to be read and the rows they will be read over, so it can warm
  /// its caches ahead of the coming calls.
  /// </summary>
  /// <remarks>
  /// An advisory call: a reader that has nothing to gain from knowing in advance may have nothing useful to do, and
  /// its caller is not owed any answer back.
  /// </remarks>
  /// <param name="columnNames">The columns about to be read, by name, in any order the caller chooses.</param>
  /// <param name="start">The start position of the first row about to be read.</param>
  /// <param name="length">How many rows about to be read.</param>
  Task PrefetchAsync(IReadOnlyList<string> columnNames, long start, long length);
}
