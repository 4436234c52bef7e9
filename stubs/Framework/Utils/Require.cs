// Stands in for the maker's framework: argument guards (Google.Hpe.Utils).
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace Google.Hpe.Utils
{
    public static class Require
    {
        public static T NotNull<T>([NotNull] T? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        {
            return value ?? throw new ArgumentNullException(name);
        }

        public static string NotEmpty([NotNull] string? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
            return value.Length > 0 ? value : throw new ArgumentException("Must not be empty.", name);
        }

        /// <summary>Throws when the condition is true.</summary>
        public static void False(bool condition, string message)
        {
            if (condition)
            {
                throw new InvalidOperationException(message);
            }
        }
    }

    public static class RequireExtensions
    {
        public static T NotNull<T>([NotNull] this T? value, [CallerArgumentExpression(nameof(value))] string? name = null)
        {
            return value ?? throw new ArgumentNullException(name);
        }
    }

    public static class Check
    {
        /// <summary>Throws when the condition is false.</summary>
        public static void True(bool condition, string? message = null)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message ?? "Check failed.");
            }
        }
    }
}
