/*
 * Maps an ObservableCollection of GraphModeDataPoint to one gzip-compressed JSON blob column for
 * NHibernate. The encoding lives in the SerializedGraphDataExtensions helpers, so other code can
 * read and write the same bytes. NullSafeGet decodes through DeserializeAsGraphData, and
 * NullSafeSet encodes through Serialize. IsMutable is false, so DeepCopy, Assemble and Disassemble
 * all pass the value through unchanged.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using NHibernate.Engine;
using Galroza.Data.GraphTypes;
using Galroza.Util;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.SqlTypes;

namespace Galroza.Data.CustomType
{
    public class SerializedGraphData : NHibernate.UserTypes.IUserType
    {
        /// <summary>
        /// Declared new because the signature matches the static object.Equals(object, object). The
        /// rules are the same: same reference or both null is equal, one null is not, and otherwise
        /// the value's own Equals decides.
        /// </summary>
        public new bool Equals(object x, object y)
        {
            if (x == y)
            {
                return true;
            }

            if (x == null || y == null)
            {
                return false;
            }

            return x.Equals(y);
        }

        public int GetHashCode(object x)
        {
            return x.GetHashCode();
        }

        public object NullSafeGet(DbDataReader rs, string[] names, ISessionImplementor session, object owner)
        {
            // The cast comes before the null check; a null result casts to a null array without
            // error.
            var obj = (byte[]) NHibernate.NHibernateUtil.BinaryBlob.NullSafeGet(rs, names[0], session);
             
            if (obj == null)
            {
                return null;
            }
             
            return obj.DeserializeAsGraphData();
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            // Stays null for null or any other type, so NULL is written.
            byte[] bestFitRep = null;
            
            if (value is ObservableCollection<GraphModeDataPoint> exerciseCollection)
            {
                bestFitRep = exerciseCollection.Serialize();
            }
             
            NHibernateUtil.BinaryBlob.NullSafeSet(cmd, bestFitRep, index, session);
        }

        public object DeepCopy(object value)
        {
            // An edit made inside a loaded collection leaves the snapshot and the current value as
            // one reference, so they compare equal.
            return value;
        }

        public object Replace(object original, object target, object owner)
        {
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            return cached;
        }

        public object Disassemble(object value)
        {
            return value;
        }

        public SqlType[] SqlTypes => new[] { NHibernateUtil.BinaryBlob.SqlType };
        public Type ReturnedType => typeof(ObservableCollection<GraphModeDataPoint>);
        public bool IsMutable => false;
    }

    public static class SerializedGraphDataExtensions
    {
        /// <summary>
        /// Expects bytes written by Serialize below: gzip first, then JSON.
        /// </summary>
        public static ObservableCollection<GraphModeDataPoint> DeserializeAsGraphData(this byte[] input)
        {
            return JsonConvert.DeserializeObject<ObservableCollection<GraphModeDataPoint>>(Gzip.Decompress(input));
        }

        public static byte[] Serialize(this ObservableCollection<GraphModeDataPoint> input)
        {
            return Gzip.Compress(JsonConvert.SerializeObject(input));
        }
    }
}
