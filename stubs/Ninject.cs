// Stand-in for Ninject: a kernel built from modules, handing on to Microsoft.Extensions.DependencyInjection;
// a named binding is a keyed service.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace Ninject
{
    public abstract class NinjectModule {
        public abstract void Load(IServiceCollection AServices);
    }

    public class StandardKernel {
        IServiceProvider mProvider;

        public StandardKernel(params NinjectModule[] AModules) {
            ServiceCollection services = new ServiceCollection();
            foreach (NinjectModule module in AModules) {
                module.Load(services);
            }
            mProvider = services.BuildServiceProvider();
        }

        public T Get<T>() {
            return mProvider.GetRequiredService<T>();
        }

        public T Get<T>(string AName) {
            return mProvider.GetRequiredKeyedService<T>(AName);
        }
    }
}
