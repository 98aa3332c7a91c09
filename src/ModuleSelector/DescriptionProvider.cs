using System;
using System.ComponentModel;

namespace Renmeza.Torridon.ModuleSelector
{
    /// <summary>
    /// Lets the forms designer show a form whose base class is abstract, by describing TAbstract
    /// as TBase.
    /// </summary>
    public class DescriptionProvider<TAbstract, TBase> : TypeDescriptionProvider
    {
        public DescriptionProvider()
            : base(TypeDescriptor.GetProvider(typeof(TBase)))
        {
        }

        public override Type GetReflectionType(Type objectType, object instance)
        {
            if (objectType == typeof(TAbstract))
                return typeof(TBase);
            return base.GetReflectionType(objectType, instance);
        }

        public override object CreateInstance(IServiceProvider provider, Type objectType, Type[] argTypes, object[] args)
        {
            if (objectType == typeof(TAbstract))
                objectType = typeof(TBase);
            return base.CreateInstance(provider, objectType, argTypes, args);
        }
    }
}
