/*
 * Bundles one prepared writer input with its missing-value conversion plan, writer options and
 * output column list. It also maps the shared writer-preparation progress onto the Stata, SPSS and
 * SAS progress types. Validate ties a plan to the exact input instance and target it was built
 * for, and throws the conversion report when writing is not possible. For SPSS, preparation passes
 * and writing passes are numbered as one continuous sequence.
 */
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Validated target conversion and destination shape for one prepared input.
/// </summary>
public sealed class PreparedWriterPlan
{
	internal PreparedWriterPlan(
		PreparedWriterInput input,
		WriterMissingPlan missing,
		object options,
		IReadOnlyList<DataFrameColumnDescription> columns)
	{
		Input = input;
		Missing = missing;
		Options = options;
		// The columns are copied to an array, so later changes to the caller's list do not reach
		// OutputColumns.
		OutputColumns = Array.AsReadOnly(columns.ToArray());
	}

	/// <summary>
	/// Destination that owns this plan.
	/// </summary>
	public WriterMissingTarget Target => Missing.Report.Target;

	/// <summary>
	/// Missing conversion evaluation.
	/// </summary>
	public MissingValueConversionReport Conversion => Missing.Report;

	/// <summary>
	/// Whether the missing values convert for the destination.
	/// </summary>
	public bool CanWrite => Conversion.CanWrite;

	/// <summary>
	/// Columns in their destination order and with destination types.
	/// </summary>
	public IReadOnlyList<DataFrameColumnDescription> OutputColumns { get; }

	internal PreparedWriterInput Input { get; }
	internal WriterMissingPlan Missing { get; }
	internal object Options { get; }

	internal void Validate(
		PreparedWriterInput input,
		WriterMissingTarget target)
	{
		// Input is compared by reference, so a separate but equal input is rejected.
		if (!ReferenceEquals(Input, input) || Target != target)
			throw new ArgumentException(
				"A writer plan belongs to its prepared input and target writer.");
		// The exception message joins every issue message from the report.
		if (!CanWrite)
			throw new MissingValueConversionException(Conversion);
	}
}

/// <summary>
/// Adapts grid-copy capture and input checking to a destination progress
/// enum. Forwards every snapshot on the caller's thread.
/// </summary>
internal static class WriterPreparationProgressAdapters
{
	internal static IProgress<WriterPreparationProgress>? ForStata(
		IProgress<StataProgress>? progress)
	{
		// No caller progress means no adapter, and preparation reports nothing.
		return progress is null
			? null
			: new StataAdapter(progress);
	}

	/// <remarks>
	/// SPSS makes this specific to a validate/capture/plan/write pipeline.
	/// </remarks>
	internal static (
		IProgress<WriterPreparationProgress>? Preparation,
		IProgress<SpssProgress>? Writing) ForSpss(
		IProgress<SpssProgress>? progress,
		bool capture,
		bool validate)
	{
		if (progress is null)
			return (null, null);

		// Validating, an optional untyped capture, and planning precede it.
		int preceding = 1 + (capture ? 1 : 0) + (validate ? 1 : 0);
		return (
			new SpssAdapter(progress, capture, preceding + 1),
			new SpssWritingAdapter(progress, preceding));
	}

	internal static IProgress<WriterPreparationProgress>? ForSas(
		IProgress<SasWriterProgress>? progress,
		bool validate)
	{
		return progress is null ? null : new SasAdapter(progress, validate);
	}

	private sealed class StataAdapter : IProgress<WriterPreparationProgress>
	{
		private readonly IProgress<StataProgress> _progress;

		public StataAdapter(IProgress<StataProgress> progress) =>
			_progress = progress;

		public void Report(WriterPreparationProgress value)
		{
			// Any phase other than capture or planning is reported as validating.
			var phase = value.Phase switch
			{
				WriterPreparationPhase.CapturingInput =>
					StataProgressPhase.CapturingWriteInput,
				WriterPreparationPhase.Planning =>
					StataProgressPhase.PreparingWrite,
				_ => StataProgressPhase.ValidatingWriteInput,
			};
			_progress.Report(new StataProgress(
				phase,
				value.CompletedRows,
				value.TotalRows));
		}
	}

	private sealed class SpssAdapter : IProgress<WriterPreparationProgress>
	{
		private readonly IProgress<SpssProgress> _progress;
		private readonly bool _capture;
		private readonly int _passCount;

		public SpssAdapter(
			IProgress<SpssProgress> progress,
			bool capture,
			int passCount)
		{
			_progress = progress;
			_capture = capture;
			_passCount = passCount;
		}

		public void Report(WriterPreparationProgress value)
		{
			// With capture, capture is pass 1, planning is 2 and other phases are 3; without
			// capture, planning is 1 and other phases are 2.
			int pass = value.Phase switch
			{
				WriterPreparationPhase.CapturingInput => 1,
				WriterPreparationPhase.Planning => _capture ? 2 : 1,
				_ => _capture ? 3 : 2,
			};
			_progress.Report(new SpssProgress(
				SpssProgressPhase.PreparingWrite,
				pass,
				_passCount,
				value.CompletedRows,
				value.TotalRows,
				value.TemporaryBytes,
				-1,
				value.IsCompleted));
		}
	}

	private sealed class SpssWritingAdapter : IProgress<SpssProgress>
	{
		private readonly IProgress<SpssProgress> _progress;
		private readonly int _precedingPasses;

		public SpssWritingAdapter(
			IProgress<SpssProgress> progress,
			int precedingPasses)
		{
			_progress = progress;
			_precedingPasses = precedingPasses;
		}

		public void Report(SpssProgress value)
		{
			// With 3 preceding passes, writing pass 1 of 2 becomes pass 4 of 5.
			_progress.Report(value with
			{
				PassIndex = value.PassIndex + _precedingPasses,
				PassCount = value.PassCount + _precedingPasses,
			});
		}
	}

	private sealed class SasAdapter : IProgress<WriterPreparationProgress>
	{
		private readonly IProgress<SasWriterProgress> _progress;
		private readonly bool _validate;
		private long _rows;

		public SasAdapter(
			IProgress<SasWriterProgress> progress,
			bool validate)
		{
			_progress = progress;
			_validate = validate;
		}

		public void Report(WriterPreparationProgress value)
		{
			// Keeps the highest completed row count seen, so the reported row count never goes
			// down across phases.
			_rows = Math.Max(_rows, value.CompletedRows);
			// Completion is reported only when the final preparation phase finishes: planning when
			// validating, capture otherwise.
			bool completed = value.IsCompleted &&
				value.Phase == (_validate
					? WriterPreparationPhase.Planning
					: WriterPreparationPhase.CapturingInput);
			_progress.Report(new SasWriterProgress(
				SasWriterPhase.Preparing,
				_rows,
				value.TemporaryBytes,
				completed));
		}
	}
}
