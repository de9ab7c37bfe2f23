/*
 * Builds once, at type initialization, the list of types in App's assembly marked with
 * DriverReptileAttribute, ordered by gReptileIdx; indexes 3, 1 and 2 give the types in order 1, 2,
 * 3.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace DriverDownloader
{
    public static class ReptileUtil
    {
        public static List<Type> drTypes { get; private set; } = GetDriverReptiles();

        private static List<Type> GetDriverReptiles()
        {
            Dictionary<int, Type> types = new Dictionary<int, Type>();
            Type[] ts = typeof(App).Assembly.GetTypes();
            foreach(Type t in ts)
            {
                DriverReptileAttribute drAttr = t.GetCustomAttribute<DriverReptileAttribute>();
                if(drAttr != null)
                {
                    // One repeated index makes drTypes null as a whole instead of skipping the
                    // duplicate.
                    if(types.ContainsKey(drAttr.gReptileIdx))
                    {
                        return null; //  序号设置不规范
                    }

                    types[drAttr.gReptileIdx] = t;
                }
            }

            List<int> idxs = types.Keys.ToList();
            idxs.Sort();
            List<Type> drTypes = new List<Type>();
            foreach(int idx in idxs)
            {
                drTypes.Add(types[idx]);
            }

            return drTypes;
        }
    }
}
