// PLACEHOLDER skeleton, to be replaced by the real stand-in.
using System;
using System.Collections.Generic;

namespace VisualHint.SmartPropertyGrid { public class PropertyGrid { } }
