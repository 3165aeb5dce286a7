/*
 * Chains self-service steps. Add appends a step and returns the manager, so calls can be chained.
 * Run calls each step's Process in the order added and feeds the JSON that a step left in outParam
 * to the next step as its input. The first step with a non-zero code stops the run, and its
 * outParam is returned, wrapped as error JSON if it does not parse.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using DordaVik.Helper;

namespace DordaVik.Business.Core.SelfServiceMachine
{
    /// <summary>
    /// 自助机流程：按加入顺序执行步骤，上一步的出参（JSON）为下一步的入参
    /// </summary>
    internal class ProcessManager
    {
        private List<AbstractProcess> steps = new List<AbstractProcess>();

        public ProcessManager Add(AbstractProcess step)
        {
            steps.Add(step);
            return this;
        }

        /// <summary>
        /// 执行流程：在第一个未成功的步骤处停止并返回其出参（错误JSON），否则返回最后一步的出参
        /// </summary>
        public string Run(JObject input)
        {
            string outParam = "";
            foreach (AbstractProcess step in steps)
            {
                // The step reports its status through the CallResult and its data through its own
                // outParam field, which is read right after.
                CallResult result = step.Process(input);
                outParam = step.outParam;
                if (result.code != 0)
                {
                    try
                    {
                        // Parsed only to test that outParam is JSON; the parsed object is
                        // discarded.
                        JObject.Parse(outParam);
                    }
                    catch
                    {
                        // 出参不是JSON（如提示文本）时包装为错误JSON
                        outParam = JsonHelper.setExceptionJson(result.code, step.GetType().Name, outParam ?? result.message).ToString();
                    }
                    return outParam;
                }
                // 未写出参的步骤把入参原样传给下一步
                if (!string.IsNullOrEmpty(outParam)) input = JObject.Parse(outParam);
            }
            // With no steps this is the empty string; otherwise it is the last step's own
            // outParam, even if that step left it empty.
            return outParam;
        }
    }
}
