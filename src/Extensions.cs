/*
 * A generic group that pairs a title of type S with its own list copy of T items. Enumerating the
 * group yields its items, so a grouped view can treat it as a title plus a sequence. Equality and
 * hashing use only the title, so two groups with the same title compare equal even if their items
 * differ.
 */
using System;
using System.Collections.Generic;

namespace Lantero.Mobile.WindowsPhone
{
    public static class Extensions
    {
        #region 自定义List分组方法
        public class PublicGroup<S, T> : IEnumerable<T>
        {
            public S GroupTitle { get; set; }

            public IList<T> Items { get; set; }

            public PublicGroup(S groupTitle, IEnumerable<T> items)
            {
                GroupTitle = groupTitle;
                // The constructor copies the given sequence into a new List, so later changes to
                // the source sequence do not show up in the group.
                Items = new List<T>(items);
            }

            /// <summary>
            /// Any object that is not a PublicGroup&lt;S, T&gt; is unequal.
            /// </summary>
            public override bool Equals(object obj)
            {
                PublicGroup<S, T> group = obj as PublicGroup<S, T>;
                if (group != null)
                    return GroupTitle.Equals(group.GroupTitle);

                return false;
            }

            public override int GetHashCode()
            {
                return GroupTitle.GetHashCode();
            }

            #region IEnumerable 成员

            public IEnumerator<T> GetEnumerator()
            {
                return Items.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return Items.GetEnumerator();
            }

            #endregion
        }
        #endregion
    }
}
