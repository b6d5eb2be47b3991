/*
 * Lists the database columns an NHibernate entity maps to, with the identifier first. It resolves
 * the entity name for the type, casts the class metadata to AbstractEntityPersister, and reads
 * that persister's private subclassPropertyColumnNames field through reflection.
 */
using FluentNHibernate.Automapping;
using NHibernate;
using NHibernate.Event;
using NHibernate.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Galroza.Data.Extensions
{

    public static class NHibernateExtensions
    {
        public static IEnumerable<string> GetColumnNames(this ISessionFactory sessionFactory, Type entityType)
        {
            var entityName = ((NHibernate.Engine.ISessionFactoryImplementor)sessionFactory).TryGetGuessEntityName(entityType);

            var classMetaData = (NHibernate.Persister.Entity.AbstractEntityPersister)sessionFactory.GetClassMetadata(entityName);

            List<string> columns = new List<string>();

            // Only the first key column is taken, so a composite identifier contributes a single
            // column.
            var databaseIdentifier = classMetaData.KeyColumnNames[0];
            columns.Add(databaseIdentifier);

            var field = typeof(NHibernate.Persister.Entity.AbstractEntityPersister).GetField(
                "subclassPropertyColumnNames", BindingFlags.NonPublic | BindingFlags.Instance);

            // If the private field cannot be found, only the identifier column is returned.
            if (field == null)
            {
                return columns;
            }

            var subclassPropertyColumnNames = (Dictionary<string, string[]>)field.GetValue(classMetaData);

            // Takes the first column of each property, skipping properties with no columns and any
            // whose first column repeats the identifier.
            columns.AddRange(subclassPropertyColumnNames.Where(p => p.Value.Length > 0).Where(p => p.Value[0] != databaseIdentifier).Select(p => p.Value[0]).ToList());

            return columns;
        }
    }
}
