/*
 * Extends IOptionsSnapshot<T> with a parameterless Get and an Update that applies changes to T
 * through a callback.
 */
using Microsoft.Extensions.Options;
using System;

namespace BravoTo.Module.Configuration.File
{
    public interface IWritableOptions<out T> : IOptionsSnapshot<T> where T : class, new()
    {
        void Update(Action<T> applyChanges);
        T Get();
    }
}
