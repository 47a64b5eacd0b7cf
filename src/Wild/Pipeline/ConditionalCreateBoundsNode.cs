/*
 * Adds a boolean enable input that decides whether the inherited bounds-creation step runs. The
 * flag is always copied to the boolean output. When it is false, the first input is forwarded
 * unchanged and the node finishes without error.
 */
using System;
using Wild.Utils;
using UnityEngine;
using Newtonsoft.Json;


using Wild.Assets;
using Object = UnityEngine.Object;
using Port;
using Newtonsoft.Json.Linq;

namespace Wild.Pipeline
{
    public class ConditionalCreateBoundsNode : CreateBoundsNode
    {
        public enum InPins
        {
            ENABLE_BOOL = 1
        }

        public enum OutPins
        {
            ENABLE_BOOL = 1
        }

        public override string friendlyName => "Conditional Create Bounds";

        public ConditionalCreateBoundsNode()
        {
            AddInPin(new BooleanPin());
            AddOutPin(new BooleanPin());
        }

        public override void Run(RunArgs args)
        {
            Begin();

            var condition = (Boolean)inPins[1].data;
            outPins[1].data = condition;

            // When the flag is true, the inherited _Run does the work and is left to set the
            // outputs and finish.
            if (condition == false)
            {
                outPins[0].data = inPins[0].data;
                Finish(new NodeResult(null));
                return;
            }

            _Run(args);
        }
    }
}
