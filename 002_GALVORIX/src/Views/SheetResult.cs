/*
 * Immutable result of a modal sheet: Ok pairs a confirmed flag with a value, and Cancel leaves
 * Value at its type's default.
 */
using System.Windows;
using GALVORIX.Models;
using GALVORIX.Services;
using GALVORIX.Services.Signing;

namespace GALVORIX.Views
{
    /// <summary>Typed modal-sheet outcome — callers use it instead of out-params.</summary>
    public readonly struct SheetResult<T>
    {
        public bool Confirmed { get; }
        public T Value { get; }
        private SheetResult(bool ok, T v) { Confirmed = ok; Value = v; }
        public static SheetResult<T> Ok(T value) => new(true, value);
        public static SheetResult<T> Cancel() => new(false, default!);
    }
}
