namespace Sellerix.EnumerableExtensions
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The sequence itself, or an empty one when it is null.
        /// </summary>
        public static IEnumerable<T> EmptyIfNull<T>(this IEnumerable<T>? source) =>
            source ?? Enumerable.Empty<T>();

        /// <summary>
        /// Runs the action on every item at once, with its index counted from startIndex.
        /// </summary>
        public static void For<T>(this IEnumerable<T> source, Action<T, int> action, int startIndex)
        {
            var index = startIndex;
            foreach (var item in source)
            {
                action(item, index++);
            }
        }
    }
}
