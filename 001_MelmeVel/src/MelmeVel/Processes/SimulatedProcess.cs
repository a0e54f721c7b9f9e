/*
 * Simulates a long task: Start advances Current toward Max in the background while GetPercent
 * reports progress to pollers.
 */
using MelmeVel;
using MelmeVel.Processes;
using System;
using System.Threading.Tasks;

namespace MelmeVel.Processes
{
    class SimulatedProcess : AppProcess
    {
        public override float GetPercent()
        {
            // Avoids dividing by zero before Start sets Max; Current 250 of 1000 gives 25.
            if (Max != 0)
            {
                return (100f / Max) * Current;
            }

            return 0f;
        }

        public SimulatedProcess(string name, string description) : base(name, description)
        {
        }

        public void Start()
        {
            Task.Run(async () =>
            {
                StatusText = SystemLanguage.쏩쐁();

                Max = 1000;

                for (var i = 0; i < Max; i++)
                {
                    Current++;

                    // 1000 steps of 100 ms take about 100 seconds.
                    await Task.Delay(100);
                }

                StatusText = SystemLanguage.쏩쏶();

                IsComplete = true;
            });
        }
    }
}
