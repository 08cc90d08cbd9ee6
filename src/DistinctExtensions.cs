/*
 * Gives LINQ Distinct a key selector: Distinct wraps it in CustomEqualityComparer, which treats
 * two elements as equal when their selected keys are equal under the key type's default comparer.
 */
using BootstrapBlazor.Components;
using System.Linq;

namespace Pelbenor.Components.Core
{
    /// <summary>
    /// 用法：
    //	IEnumerable<DbDataGroup> temps = datgroups.Distinct(g => g.Name);
    /// </summary>
    public static class DistinctExtensions
    {
        public static IEnumerable<T> Distinct<T, V>(this IEnumerable<T> source, Func<T, V> keySelector)
        {
            return source.Distinct(new CustomEqualityComparer<T, V>(keySelector));
        }
    }
    internal class CustomEqualityComparer<T, V> : IEqualityComparer<T>
    {
        readonly Func<T, V> keySelector;

        public CustomEqualityComparer(Func<T, V> keySelector)
        {
            this.keySelector = keySelector;
        }

        public bool Equals(T? x, T? y)
        {
            var valueX = keySelector(x);
            var valueY = keySelector(y);
            return EqualityComparer<V>.Default.Equals(valueX, valueY);
        }

        public int GetHashCode(T? obj)
        {
            var value = keySelector(obj);
            // A null key hashes to 0, so all elements with a null key fall together, and Equals
            // then treats them as one.
            return value is null ? 0 : EqualityComparer<V>.Default.GetHashCode(value);
        }
    }//class CustomEqualityComparer<T, V> : IEqualityComparer<T>{
}
