using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Brironix.ERPAnalyser.Core
{
    /// <summary>
    /// Finds every class of the program that implements TProcessor, in the core beside the
    /// interface, and runs them all in parallel. A failure is kept under the processor's short
    /// name (EnvironmentProbe gives Environment) and does not stop the others.
    /// </summary>
    public abstract class ProcessorLoader<TProcessor>
    {
        private readonly ILogger _logger;
        private readonly string _kind;
        private readonly Action<TProcessor, ReportAnalysis> _run;
        private IList<TProcessor> _processors = new List<TProcessor>();
        private readonly ConcurrentDictionary<string, Exception> _exceptions = new ConcurrentDictionary<string, Exception>();

        /// <param name="kind">The class name suffix that is dropped from each name, e.g. Probe.</param>
        protected ProcessorLoader(ILogger logger, string kind, Action<TProcessor, ReportAnalysis> run)
        {
            _logger = logger;
            _kind = kind;
            _run = run;
        }

        protected int Available => _processors.Count;

        protected void Load()
        {
            _processors = TypesOfTheProgram()
                .Where(type => type.Namespace == typeof(TProcessor).Namespace)
                .Where(type => type.IsClass && !type.IsAbstract && typeof(TProcessor).IsAssignableFrom(type))
                .Select(type => (TProcessor)Activator.CreateInstance(type))
                .ToList();
        }

        /// <summary>
        /// Where some of the program's types cannot load (its windows, on a machine without WPF),
        /// the ones that do load are searched; only the core's types are looked into further.
        /// </summary>
        private static IEnumerable<Type> TypesOfTheProgram()
        {
            try
            {
                return typeof(TProcessor).Assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                return exception.Types.Where(type => type != null);
            }
        }

        /// <summary>
        /// Completed is raised after every processor, whether it failed or not, so progress always
        /// reaches the total.
        /// </summary>
        protected void RunAll(ReportAnalysis analysis, Action completed)
        {
            Parallel.ForEach(_processors, processor =>
            {
                var name = ShortName(processor);
                try
                {
                    _logger.Log(new LogEntry(LoggingEventType.Information, $"Running {processor.GetType().Name}", null));
                    _run(processor, analysis);
                }
                catch (Exception exception)
                {
                    _exceptions[name] = exception;
                }
                finally
                {
                    completed();
                }
            });
        }

        public IDictionary<string, Exception> GetExceptions()
        {
            return _exceptions;
        }

        private string ShortName(TProcessor processor)
        {
            var name = processor.GetType().Name;
            return name.EndsWith(_kind) ? name.Substring(0, name.Length - _kind.Length) : name;
        }
    }

    public class ProbeLoader : ProcessorLoader<IProbe>
    {
        public event Action ProbeCompleted = () => { };

        public ProbeLoader(ILogger logger) : base(logger, "Probe", (probe, analysis) => probe.Run(analysis))
        {
        }

        public int AvailableProbes => Available;

        public void LoadProbes() => Load();

        public void RunAllProbes(ReportAnalysis analysis) => RunAll(analysis, () => ProbeCompleted());
    }

    public class PostProcessorLoader : ProcessorLoader<IPostProcessor>
    {
        public event Action PostProcessorCompleted = () => { };

        public PostProcessorLoader(ILogger logger) : base(logger, "PostProcessor", (postProcessor, analysis) => postProcessor.Run(analysis))
        {
        }

        public int AvailablePostProcessors => Available;

        public void LoadPostProcessors() => Load();

        public void RunAllPostProcessors(ReportAnalysis analysis) => RunAll(analysis, () => PostProcessorCompleted());
    }
}
