using System;
using System.Linq;
using System.Collections.Generic;

namespace CANopentool
{
    /// <summary>
    /// 名前をキーとする値の辞書（内部クラス）。
    /// </summary>
    class IxIcmValueDictionary
    {
        Dictionary<IxIcmName, string> m_d;

        /// <summary>
        /// indexer。
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string this[IxIcmName name]
        {
            get
            {
                string v;
                bool b;

                b = m_d.TryGetValue(name, out v);
                if (b == false)
                    v = String.Empty;       // データがないなら、 empty を返す
                return v;
            }

            set
            {
                string old, newValue;

                // Reading through the indexer makes a missing name read as empty, so assigning
                // null or empty to a missing name adds no entry and leaves Count unchanged.
                old = this[name];
                // Null is stored as empty text, so a read never returns null for a value set here.
                newValue = value == null ? String.Empty : value;
                if (old == newValue)
                    return;                 // 古い値と同じなら、何もしない

                if (m_d.ContainsKey(name) == false)
                    m_d.Add(name, newValue);
                else
                    m_d[name] = newValue;
            }
        }

        /// <summary>
        /// コンストラクタ。
        /// </summary>
        /// <param name="init">初期値。</param>
        public IxIcmValueDictionary(Dictionary<IxIcmName, string> init = null)
        {
            // The entries are copied so that later changes to the caller's dictionary do not reach
            // this instance; the copy uses the default key comparer, not the one of init.
            init = init == null ? new Dictionary<IxIcmName, string>() : init.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            m_d = init;
        }

        /// <summary>
        /// 2 つのインスタンスが等しいかどうかを判定する。
        /// </summary>
        /// <remarks>
        /// 今のところ、クラスはシールされていないので、 <see cref="object.Equals"/> をオーバーライドし、
        /// 演算子 == およびと != をオーバーロードする。
        /// 
        /// 似たように、 <see cref="object.GetHashCode"/> もオーバーライドする。
        /// 
        /// == と != は、同値演算子という意味で、静的 <see cref="object.ReferenceEquals"/> とは別物。
        /// 
        /// このクラスのインスタンスを Dictionary などのキーとして使う可能性は今のところないと思われるが、
        /// GetHashCode もオーバーライドすること。
        /// 
        /// GetHashCode は一つの参照型オブジェクトから常に同じ値を返すことが保証されれば、
        /// 内容が書き換えられて参照型オブジェクトが別のインスタンスになって場合に、
        /// 異なった値が返されても、問題ないと思われる。
        /// 
        /// しかし、 Dictionary などの内部では、最初に呼び出された GetHashCode で得た値を
        /// 内部にキャッシュしているかもしれない。 そこで、内部クラスなどで Dictionary の
        /// キーに使わない限り、 GetHashCode は基本実装のままにし、
        /// このクラスを Dictionary のキーに利用して、 GetHashCode を参照型オブジェクトの内容から
        /// 求めるように作りたいと思ったならば、以下のようにすること。
        /// 
        /// ・GetHashCode は保持する値が変わらない限り、不変となるようにする。
        /// 
        /// 当然、内容が変わったり、オブジェクト生成直後であっても Dictionary などのキーとして
        /// このオブジェクトが利用されてしまったら、上記の条件は満たさない。
        /// 
        /// 現状、このクラスは書き換え可能なので、上記の条件を満たすのは、無理。
        /// </remarks>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns>
        /// v1 と v2 が等しいならば true、そうでないならば false。
        /// </returns>
        public static bool operator ==(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            return EqualsImpl(v1, v2);
        }

        /// <summary>
        /// 2 つのインスタンスが等しくないかどうかを判定する。
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns>
        /// 非等値演算子。
        /// v1 と v2 が等しくないならば true、そうでないならば false。
        /// </returns>
        public static bool operator !=(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            return !(v1 == v2);
        }

        /// <summary>
        /// ハッシュコードを返す。
        /// </summary>
        /// <returns>ハッシュコード。</returns>
        public override int GetHashCode()
        {
            /*
             * 基本実装を呼び出す
             * （GetHashCode は、参照が同じならば、何回呼び出しても、常に同じコードを返す）
             */
            return base.GetHashCode();
        }

        /// <summary>
        /// 等値比較を実行する。
        /// </summary>
        /// <remarks>
        /// 今のところ、クラスはシールされていないので、 <see cref="object.Equals"/> をオーバーライドし、
        /// 演算子 == およびと != をオーバーロードする。
        /// </remarks>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj)
        {
            IxIcmValueDictionary v2 = obj as IxIcmValueDictionary;

            // This goes through the overloaded ==, which reaches EqualsImpl and returns true only
            // when obj was null or not of this type.
            if (v2 == null)
                return false;

            return EqualsImpl(this, v2);
        }

        /// <summary>
        /// 等値比較を実行する。
        /// </summary>
        /// <param name="v1"></param>
        /// <param name="v2"></param>
        /// <returns></returns>
        private static bool EqualsImpl(IxIcmValueDictionary v1, IxIcmValueDictionary v2)
        {
            bool b;
            object tmp;

            // Both sides are cast to object before the null test so that the overloaded == is not
            // called here, which would re-enter this method without end.
            tmp = (object)v1;
            var leftIsNull = tmp == null;
            tmp = (object)v2;
            var rightIsNull = tmp == null;

            /*
             * いずれも null 参照ならば等しいと見做す
             * いずれも null でない場合、かつ、いずれかが null 参照の場合、当然、等しくない
             */
            if (leftIsNull && rightIsNull)
                return true;
            else if (leftIsNull || rightIsNull)
                return false;

            /*
             * 同じ参照ならば、当然、その内容をカウントしたものは、等しい
             */
            if (ReferenceEquals(v1, v2) == true)
                return true;

            int c1, c2;

            // Equal counts plus every key of v1 being found in v2 mean both hold the same set of
            // names, so one pass over v1 is enough.
            c1 = v1.m_d.Count;
            c2 = v2.m_d.Count;
            if (c1 != c2)
                return false;

            IxIcmName name;
            string value1, value2;

            foreach (var item in v1.m_d)
            {
                name = item.Key;
                value1 = item.Value;
                b = v2.m_d.TryGetValue(name, out value2);
                /*
                 * 同じキーの値が v2 にあること
                 */
                if (b == false)
                    return false;
                /*
                 * 同じキーに対する値が同じであること
                 */
                if (String.Equals(value1, value2) == false)
                    return false;
            }

            return true;
        }
    }
}
