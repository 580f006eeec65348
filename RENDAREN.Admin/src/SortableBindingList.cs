/*
 * Adds single-property sorting to a BindingList so a bound grid can sort by a column.
 * ApplySortCore stores the property and direction, sorts the wrapped List<T> in place and raises a
 * Reset change; Compare and OnComparison read that stored state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace RENDAREN.Admin
{
    public class SortableBindingList<T> : BindingList<T> where T : class
    {
        private bool _isSorted;
        private ListSortDirection _sortDirection;
        private PropertyDescriptor? _sortProperty;

        public SortableBindingList() : base()
        {
        }

        public SortableBindingList(IList<T> list) : base(list)
        {
        }

        protected override bool SupportsSortingCore => true;

        protected override bool IsSortedCore => _isSorted;

        protected override ListSortDirection SortDirectionCore => _sortDirection;

        protected override PropertyDescriptor? SortPropertyCore => _sortProperty;

        /// <summary>
        /// Clears only the sort state; the items keep the order of the last sort.
        /// </summary>
        protected override void RemoveSortCore()
        {
            _sortDirection = ListSortDirection.Ascending;
            _sortProperty = null;
            _isSorted = false;
        }

        protected override void ApplySortCore(PropertyDescriptor prop, ListSortDirection direction)
        {
            _sortProperty = prop;
            _sortDirection = direction;

            // Sorting needs List<T>.Sort; if the wrapped list is another IList<T>, such as an
            // array given to the constructor, nothing is reordered and IsSorted keeps its previous
            // value.
            if (Items is not List<T> items)
                return;

            items.Sort(Compare);

            _isSorted = true;
            OnListChanged(new ListChangedEventArgs(ListChangedType.Reset, -1));
        }

        private int Compare(T? lhs, T? rhs)
        {
            var result = OnComparison(lhs, rhs);

            // Taking Math.Sign before negating avoids overflow: a CompareTo result of int.MinValue
            // stays int.MinValue when negated, but becomes 1 here.
            if (_sortDirection == ListSortDirection.Descending)
                result = -Math.Sign(result);

            return result;
        }

        private int OnComparison(T? lhs, T? rhs)
        {
            if (_sortProperty == null)
                throw new InvalidOperationException("No active sort property.");

            var lhsValue = lhs == null ? null : _sortProperty.GetValue(lhs);
            var rhsValue = rhs == null ? null : _sortProperty.GetValue(rhs);

            // A null item or null property value sorts before any non-null value in ascending
            // order.
            if (lhsValue == null)
                return rhsValue == null ? 0 : -1;
            if (rhsValue == null)
                return 1;

            if (lhsValue is IComparable comp)
                return comp.CompareTo(rhsValue);

            // Values that are neither comparable nor equal fall back to comparing their ToString
            // text in the current culture.
            if (lhsValue.Equals(rhsValue))
                return 0;

            return string.Compare(
                lhsValue.ToString(),
                rhsValue.ToString(),
                StringComparison.CurrentCulture);
        }
    }
}
