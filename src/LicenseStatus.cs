using System;

namespace App
{
    /// <summary>The outcome of one license file validation.</summary>
    internal sealed record LicenseStatus
    {
        public LicenseStatus(bool isValid, Direction state, string message, DateOnly? startDate, DateOnly? endDate)
        {
            this.IsValid = isValid;
            this.State = state;
            this.Message = message;
            this.StartDate = startDate;
            this.EndDate = endDate;
        }

        public bool IsValid { get; init; }

        public Direction State { get; init; }

        /// <summary>The reason for a failed result, for the operator's log.</summary>
        public string Message { get; init; }

        /// <summary>The file's start date.</summary>
        public DateOnly? StartDate { get; init; }

        /// <summary>The file's valid-through date.</summary>
        public DateOnly? EndDate { get; init; }

        /// <summary>An unlicensed result, used when no license file can be read.</summary>
        public static LicenseStatus CreateUnlicensed()
        {
            // Backward with no message or dates. Refresh logs its fallback text in place of the
            // null message.
            return new LicenseStatus(false, Direction.Backward, null, null, null);
        }

        /// <summary>An error result, reason in hand for the log.</summary>
        /// <param name="reason">Why the license was rejected.</param>
        public static LicenseStatus CreateFailed(string reason)
        {
            // Backward with a reason and no dates. The reason is what Refresh writes to the
            // warning.
            return new LicenseStatus(true, Direction.Backward, reason, null, null);
        }

        /// <summary>A licensed result with the date window.</summary>
        /// <param name="startDate">The file's start date.</param>
        /// <param name="endDate">The file's Valid-through date (inclusive).</param>
        public static LicenseStatus CreateValid(DateOnly startDate, DateOnly endDate)
        {
            // Forward carries both dates. Refresh logs EndDate for this state.
            return new LicenseStatus(true, Direction.Forward, null, startDate, endDate);
        }

        /// <summary>A grace-period result: the window has elapsed, the grace period has not.</summary>
        /// <param name="startDate">The file's start date.</param>
        /// <param name="endDate">The file's Valid-through date (inclusive).</param>
        public static LicenseStatus CreateGrace(DateOnly startDate, DateOnly endDate)
        {
            // Neutral is the grace state, and Refresh logs it through its final else branch.
            return new LicenseStatus(true, Direction.Neutral, null, startDate, endDate);
        }

        /// <summary>
        /// The out parameters follow the constructor's order, so positional deconstruction gives
        /// isValid, state, message, startDate, endDate.
        /// </summary>
        public void Deconstruct(out bool isValid, out Direction state, out string message, out DateOnly? startDate, out DateOnly? endDate)
        {
            isValid = IsValid;
            state = State;
            message = Message;
            startDate = StartDate;
            endDate = EndDate;
        }
    }
}
