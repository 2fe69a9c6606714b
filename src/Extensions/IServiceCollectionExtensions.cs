/*
 * Registers the calculation engine for dependency injection. Options are bound from the
 * "calculationEngine" configuration section. The parser, compiler and sample input generator are
 * singletons shared for the container's life, while each resolution of the engine creates a new
 * one. It returns the same collection so calls can be chained.
 */
using Renlerio.CalcEngine.Diagnostics;
using Renlerio.CalcEngine.Formulas;
using Renlerio.CalcEngine.Formulas.Parsing;
using Renlerio.CalcEngine.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Renlerio.CalcEngine.Extensions
{
    public static class IServiceCollectionExtensions
    {
        public static IServiceCollection AddCalcEngine(this IServiceCollection services, IConfiguration config)
        {
            services.Configure<CalculationEngineOptions>(config.GetSection("calculationEngine"));
            services.AddSingleton<IFormulaParser, FormulaParser>();
            services.AddSingleton<IFormulaCompiler, FormulaCompiler>();
            services.AddSingleton<ISampleInputGenerator, SampleInputGenerator>();
            services.AddTransient<ICalculationEngine, CalculationEngine>();

            return services;
        }
    }
}
