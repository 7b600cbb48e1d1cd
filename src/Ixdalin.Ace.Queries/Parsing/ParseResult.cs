using System;

namespace Ixdalin.Ace.Queries.Parsing
{
    /// <summary>
    /// A parser reads a value from the start of its input and hands on the rest.
    /// </summary>
    public delegate ParseResult<T> Parser<T>(ArraySegment<char> input);

    public abstract class ParseResult<T>
    {
        public sealed class Success : ParseResult<T>
        {
            public Success(T value, ArraySegment<char> rest)
            {
                Value = value;
                Rest = rest;
            }

            public T Value { get; }

            public ArraySegment<char> Rest { get; }
        }

        public sealed class Failure : ParseResult<T>
        {
            public Failure(string message)
            {
                Message = message;
            }

            public string Message { get; }
        }
    }
}
