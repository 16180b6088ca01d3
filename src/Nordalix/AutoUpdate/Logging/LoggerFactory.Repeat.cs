/*
 * Lazily creates one process-wide factory that finds a logger implementation by reflection and
 * hands out loggers by name, falling back to NullLogger when none is found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Nordalix.Logger;

namespace Nordalix.AutoUpdate.Logging
{
	public sealed class LoggerFactory
	{
		private static LoggerFactory _instance;
		private static readonly object _syncRoot = new object();

		private readonly ILoggerFactory _factoryObject;

		private LoggerFactory()
		{
			var loggerType = typeof(ILoggerFactory);
			// Scans the assemblies loaded at first use for concrete ILoggerFactory types with a
			// public parameterless constructor; more than one makes Instance throw, none leaves
			// _factoryObject null.
			var validConstructorTypes = AppDomain.CurrentDomain
				.GetAssemblies()
				.SelectMany(GetAssemblyTypes)
				.Where(p => loggerType.IsAssignableFrom(p) &&
							!p.IsInterface &&
							p.GetConstructor(new Type[] {}) != null)
				.ToList();

			if (validConstructorTypes.Count > 1)
				throw new InvalidOperationException(
					"More than one type that implement " +
					typeof(ILoggerFactory).FullName +
					" found: " + string.Join(", ", validConstructorTypes.Select(t => t.FullName)));

			if (validConstructorTypes.Count == 1)
			{
				_factoryObject = Activator.CreateInstance(
					validConstructorTypes[0], true) as ILoggerFactory;
			}
		}

		private static IEnumerable<Type> GetAssemblyTypes(Assembly assembly)
		{
			try
			{
				return assembly.GetTypes();
			}
			catch (ReflectionTypeLoadException)
			{
				// An assembly whose types cannot all load is skipped entirely.
				return Enumerable.Empty<Type>();
			}
		}

		public static LoggerFactory Instance
		{
			get
			{
				if (_instance == null)
				{
					lock (_syncRoot)
					{
						// Checked again inside the lock so two threads racing here build only one
						// factory.
						if (_instance == null)
							_instance = new LoggerFactory();
					}
				}
				return _instance;
			}
		}

		public ILogger GetLogger(string name)
		{
			if (_factoryObject != null)
			{
				var ret = _factoryObject.GetLogger(name);
				if (ret != null)
					return ret;
			}
			return NullLogger.Instance;
		}
	}
}
