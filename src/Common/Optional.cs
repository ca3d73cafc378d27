using System;

namespace Common {
    /// <summary>
    /// Represents an optional value.
    /// Inspired by Scala's Option type, C++'s std::optional, F#'s Option type, and the
    /// maybe monad from Haskell.
    /// </summary>
    /// <typeparam name="T">The type that the optional contains.</typeparam>
    public class Optional<T> {
        /// <summary>
        /// The value is stored as object and cast back on read.
        /// </summary>
        object realValue;
        /// <summary>
        /// Determines whether or not the optional contains a value.
        /// </summary>
        public bool HasValue { get; private set; }
        /// <summary>
        /// Gets the value stored in the optional,
        /// <br/>Throws InvalidOperationException if HasValue is false.
        /// </summary>
        public T Value {
            get {
                if (!HasValue)
                    throw new InvalidOperationException("Value accessed from an empty Optional.");

                return (T)realValue;
            }
        }
        /// <summary>
        /// Constructs an optional with a specified value.
        /// </summary>
        /// <param name="value">The initial value of the optional.</param>
        public Optional(T value) {
            // Passing null still sets HasValue to true, so Value then returns null.
            realValue = value;
            HasValue = true;
        }
        /// <summary>
        /// Constructs an empty optional.
        /// </summary>
        public Optional() {
            HasValue = false;
        }
        /// <summary>
        /// Clears the value held by this optional.
        /// </summary>
        public void Clear() {
            // Drops the reference so the held object can be collected.
            realValue = null;
            HasValue = false;
        }
        /// <summary>
        /// Sets the value held by this optional.
        /// </summary>
        /// <param name="value">The value to set the optional to.</param>
        public void Set(T value) {
            realValue = value;
            HasValue = true;
        }
        /// <summary>
        /// Creates an Optional object from a specified value.
        /// <br/>Similar to <see cref="BraviLia.Functional.PELTELINFunctional.Some{T}(T)"/>.
        /// </summary>
        /// <param name="value">The value to wrap in an Optional.</param>
        /// <returns>An Optional with that value.</returns>
        public static Optional<T> From(T value) => new Optional<T>(value);
        /// <summary>
        /// Creates an Optional that contains no value.
        /// <br/>Similar to <see cref="BraviLia.Functional.PELTELINFunctional.None{T}"/>.
        /// </summary>
        /// <returns>An empty Optional.</returns>
        public static Optional<T> Empty() => new Optional<T>();
        /// <summary>
        /// Tries to wrap the output of a function in an Optional, or produces an empty Optional if the function throws an exception.
        /// </summary>
        /// <param name="callbackToWrap">The callback to wrap.</param>
        /// <returns>An Optional containing the output of that callback, if it completes successfully, or an empty Optional if it does not.</returns>
        public static Optional<T> TryWrap(Func<T> callbackToWrap) {
            // The bare catch swallows every exception and turns it into an empty Optional.
            try {
                return From(callbackToWrap());
            } catch {
                return Empty();
            }
        }
    }
}
