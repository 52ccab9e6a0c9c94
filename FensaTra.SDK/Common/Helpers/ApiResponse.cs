/*
 * A base API response whose success is derived from its list of errors.
 */
using System.Collections.Generic;
using System.Linq;

namespace FensaTra.SDK.Common.Helpers
{
    public class ApiResponse
    {
        /// <summary>
        /// Computed on each read. It is true exactly when Errors is empty, and if Errors is set to
        /// null, reading it throws.
        /// </summary>
        public bool Success => !Errors.Any();
        public List<ApiError> Errors { get; set; } = new List<ApiError>();
    }
}
