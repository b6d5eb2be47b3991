/*
 * Maps an ObservableCollection of RoutineExercise to one binary blob column for NHibernate, stored
 * as gzip-compressed JSON. Reads go through NullSafeGet, which reads the blob and passes it to
 * Deserialize. Writes go through NullSafeSet, which calls Serialize. Disassemble and Assemble
 * reuse the same pair to turn the value into bytes and back. Because IsMutable is true, NHibernate
 * keeps the DeepCopy result as a snapshot to compare against later.
 */
using System;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using NHibernate.Engine;
using Galroza.Data.Domain;
using Galroza.Util;
using Newtonsoft.Json;
using NHibernate;
using NHibernate.SqlTypes;
using NHibernate.Type;

namespace Galroza.Data.CustomType
{
    public class ExerciseList : NHibernate.UserTypes.IUserType
    {
        /// <summary>
        /// Same reference, including two nulls, is equal, and one null is never equal. Otherwise
        /// the value's own Equals decides, and ObservableCollection does not override it, so that
        /// is reference equality.
        /// </summary>
        public bool Equals(object x, object y)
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
            // names[0] is the single column declared by SqlTypes.
            var obj = NHibernateUtil.BinaryBlob.NullSafeGet(rs, names[0], session);
            
            if (obj == null)
            {
                return null;
            }
            
            return Deserialize((byte[]) obj);
        }

        private static ObservableCollection<RoutineExercise> Deserialize(byte[] input)
        {
           return JsonConvert.DeserializeObject<ObservableCollection<RoutineExercise>>(Gzip.Decompress(input));
        }

        public void NullSafeSet(DbCommand cmd, object value, int index, ISessionImplementor session)
        {
            // Stays null for a null value or any other type, so the column is written as NULL.
            byte[] bestFitRep = null;
            
            if (value is ObservableCollection<RoutineExercise> exerciseCollection)
            {
                bestFitRep = Serialize(exerciseCollection);
            }

            NHibernateUtil.BinaryBlob.NullSafeSet(cmd, bestFitRep, index, session);
        }

        private static byte[] Serialize(ObservableCollection<RoutineExercise> input)
        {
            return Gzip.Compress(JsonConvert.SerializeObject(input));
        }

        public object DeepCopy(object value)
        {
            if (value is ObservableCollection<RoutineExercise> exerciseCollection)
            {
                // Copies the list itself; the RoutineExercise elements are the same instances in
                // both lists.
                return new ObservableCollection<RoutineExercise>(exerciseCollection);
            }

            return null;
        }

        public object Replace(object original, object target, object owner)
        {
            // On merge the incoming value is used as is.
            return original;
        }

        public object Assemble(object cached, object owner)
        {
            if (cached is byte[] cachedBlob)
            {
                return Deserialize(cachedBlob);
            }

            return null;
        }

        public object Disassemble(object value)
        {
            if (value is ObservableCollection<RoutineExercise> exerciseCollection)
            {
                return Serialize(exerciseCollection);
            }

            return null;
        }

        /// <summary>
        /// One column, which NullSafeGet reads as names[0] and NullSafeSet writes at index.
        /// </summary>
        public SqlType[] SqlTypes => new[] {NHibernateUtil.BinaryBlob.SqlType};
       
        public Type ReturnedType => typeof(ObservableCollection<RoutineExercise>);
        public bool IsMutable => true;
    }
}
