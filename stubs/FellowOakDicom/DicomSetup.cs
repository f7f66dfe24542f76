// Stand-in for fo-dicom, written for this project from its callers (not the fo-dicom library):
// the start-up that registers the services of this stand-in (logging for the network classes) and builds them.
using FellowOakDicom.Network;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace FellowOakDicom
{
	public class DicomSetupBuilder
	{
		private readonly List<Action<IServiceCollection>> _registrations = new();

		/// <summary>The services of the last Build; the network classes take their logging from it.</summary>
		internal static IServiceProvider? Services { get; private set; }

		public DicomSetupBuilder RegisterServices(Action<IServiceCollection> registration)
		{
			_registrations.Add(registration);
			return this;
		}

		public void Build()
		{
			ServiceCollection services = new ServiceCollection();
			foreach (Action<IServiceCollection> registration in _registrations)
				registration(services);
			Services = services.BuildServiceProvider();
		}
	}

	public static class DicomServiceCollectionExtensions
	{
		public static IServiceCollection AddFellowOakDicom(this IServiceCollection services)
		{
			services.TryAddSingleton<ILoggerFactory>(NullLoggerFactory.Instance);
			services.TryAddSingleton(provider => new DicomServiceDependencies(provider.GetRequiredService<ILoggerFactory>()));
			return services;
		}
	}
}
