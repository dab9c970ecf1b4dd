/*
 * Finds the entity classes by reflection: every concrete class that derives from DataEntity in the
 * given assemblies, with GetAssemblies supplying those loaded into the current app domain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Garmerio.Core.Models;

namespace Garmerio.Core.Services
{
    public static class Assemblies
    {
        public static IEnumerable<Assembly> GetAssemblies()
        {
            return AppDomain.CurrentDomain.GetAssemblies();
        }

        // the entity classes of the assemblies
        public static IEnumerable<Type> GetDataTypes(IEnumerable<Assembly> assemblies)
        {
            return assemblies.SelectMany(a =>
            {
                try
                {
                    return a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    // When some types of an assembly fail to load, the exception still carries the
                    // ones that loaded, with nulls in place of the failures. Keeping the non-null
                    // ones lets one bad dependency leave the rest of the assembly usable.
                    return e.Types.Where(t => t != null).ToArray();
                }
            }).Where(t => t.IsClass && !t.IsAbstract && typeof(DataEntity).IsAssignableFrom(t));
        }
    }
}
