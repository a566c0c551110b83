// Stand-in for the host platform's framework (Cloud.Public.DataAccess.Entity): tuples of more values than
// System.Tuple holds; a data access Insert writes their values positionally, like an object[].
using System.Runtime.CompilerServices;

namespace Cloud.Public.DataAccess.Entity
{
    public class Tuple<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10> : ITuple
    {
        private readonly object[] items;
        public Tuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10) { items = new object[] { item1, item2, item3, item4, item5, item6, item7, item8, item9, item10 }; }
        public int Length => items.Length;
        public object this[int index] => items[index];
    }

    public class Tuple<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11> : ITuple
    {
        private readonly object[] items;
        public Tuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11) { items = new object[] { item1, item2, item3, item4, item5, item6, item7, item8, item9, item10, item11 }; }
        public int Length => items.Length;
        public object this[int index] => items[index];
    }

    public class Tuple<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14> : ITuple
    {
        private readonly object[] items;
        public Tuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11, T12 item12, T13 item13, T14 item14) { items = new object[] { item1, item2, item3, item4, item5, item6, item7, item8, item9, item10, item11, item12, item13, item14 }; }
        public int Length => items.Length;
        public object this[int index] => items[index];
    }

    public class Tuple<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17, T18, T19, T20, T21, T22, T23, T24, T25, T26, T27, T28> : ITuple
    {
        private readonly object[] items;
        public Tuple(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7, T8 item8, T9 item9, T10 item10, T11 item11, T12 item12, T13 item13, T14 item14, T15 item15, T16 item16, T17 item17, T18 item18, T19 item19, T20 item20, T21 item21, T22 item22, T23 item23, T24 item24, T25 item25, T26 item26, T27 item27, T28 item28) { items = new object[] { item1, item2, item3, item4, item5, item6, item7, item8, item9, item10, item11, item12, item13, item14, item15, item16, item17, item18, item19, item20, item21, item22, item23, item24, item25, item26, item27, item28 }; }
        public int Length => items.Length;
        public object this[int index] => items[index];
    }
}
