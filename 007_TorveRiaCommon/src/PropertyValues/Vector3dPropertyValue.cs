/*
 * A three-component double property value with per-axis minimum, maximum and step. Writes to Value
 * are clamped axis by axis. In Normal mode the clamped vector becomes the plain value; in IsSpline
 * mode it becomes a keyframe at the current time. Reads evaluate at the current time. Value writes
 * and time changes are pushed on to every Vector3dPropertyValue child. The limits are saved as
 * "min", "max" and "inc" attributes in x;y;z invariant-culture form. Loading handles the "value"
 * attribute here and keeps it away from the base class.
 */
namespace TorveRia.Common.PropertyValues
{
    using OpenTK.Mathematics;

    using System;
    using System.Linq;

    public class Vector3dPropertyValue : PropertyValue<Vector3d>
    {
        /// <summary>
        /// Each axis setter rebuilds the vector from the other two current axes and goes through
        /// the Value setter, so clamping, keyframing, notification and child updates all apply. For
        /// example, setting X to 5 when Value is (1,2,3) writes (5,2,3).
        /// </summary>
        public double X
        {
            get
            {
                return Value.X;
            }

            set
            {
                Value = new Vector3d(value, Value.Y, Value.Z);
            }
        }

        public double Y
        {
            get
            {
                return Value.Y;
            }

            set
            {
                Value = new Vector3d(Value.X, value, Value.Z);
            }
        }

        public double Z
        {
            get
            {
                return Value.Z;
            }

            set
            {
                Value = new Vector3d(Value.X, Value.Y, value);
            }
        }

        /// <summary>
        /// The per-axis limit setters replace one component and pass through Minimum, Maximum or
        /// Increment, so those setters' checks and notifications apply.
        /// </summary>
        public double MinX
        {
            get
            {
                return Minimum.X;
            }

            set
            {
                Minimum = new Vector3d(value, Minimum.Y, Minimum.Z);
            }
        }

        public double MinY
        {
            get
            {
                return Minimum.Y;
            }

            set
            {
                Minimum = new Vector3d(Minimum.X, value, Minimum.Z);
            }
        }

        public double MinZ
        {
            get
            {
                return Minimum.Z;
            }

            set
            {
                Minimum = new Vector3d(Minimum.X, Minimum.Y, value);
            }
        }

        public double MaxX
        {
            get
            {
                return Maximum.X;
            }

            set
            {
                Maximum = new Vector3d(value, Maximum.Y, Maximum.Z);
            }
        }

        public double MaxY
        {
            get
            {
                return Maximum.Y;
            }

            set
            {
                Maximum = new Vector3d(Maximum.X, value, Maximum.Z);
            }
        }

        public double MaxZ
        {
            get
            {
                return Maximum.Z;
            }

            set
            {
                Maximum = new Vector3d(Maximum.X, Maximum.Y, value);
            }
        }

        public double IncX
        {
            get
            {
                return Increment.X;
            }

            set
            {
                Increment = new Vector3d(value, Increment.Y, Increment.Z);
            }
        }

        public double IncY
        {
            get
            {
                return Increment.Y;
            }

            set
            {
                Increment = new Vector3d(Increment.X, value, Increment.Z);
            }
        }

        public double IncZ
        {
            get
            {
                return Increment.Z;
            }

            set
            {
                Increment = new Vector3d(Increment.X, Increment.Y, value);
            }
        }

        public Vector3d Minimum
        {
            get
            {
                return _minimum;
            }

            set
            {
                if (!_minimum.Equals(value))
                {
                    _minimum = value;
                    OnPropertyChanged(nameof(Minimum));
                    // A maximum below the new minimum on any axis is raised to it, so the limits
                    // stay ordered.
                    var raised = new Vector3d(
                        Math.Max(_maximum.X, value.X),
                        Math.Max(_maximum.Y, value.Y),
                        Math.Max(_maximum.Z, value.Z));
                    // For example, with maximum (1,1,1) and a new minimum (2,0,0), raised is
                    // (2,1,1), so only the X limit moves and Maximum is notified.
                    if (!_maximum.Equals(raised))
                    {
                        _maximum = raised;
                        OnPropertyChanged(nameof(Maximum));
                    }
                    // Reassigning the value clamps it into the new range. With minimum (0,0,0), a
                    // value of (-1,2,3) becomes (0,2,3). In Normal mode, if nothing changes, the
                    // setter returns without events.
                    Value = Value;
                }
            }
        }

        public Vector3d Maximum
        {
            get
            {
                return _maximum;
            }

            set
            {
                // Unlike Minimum, this setter leaves the lower limit untouched.
                if (!_maximum.Equals(value))
                {
                    _maximum = value;
                    OnPropertyChanged(nameof(Maximum));
                    // Clamps the current value into the new upper limits through the Value setter.
                    Value = Value;
                }
            }
        }

        public Vector3d Increment
        {
            get
            {
                return _increment;
            }

            set
            {
                // The step is only stored and notified. Nothing in this class snaps Value to it.
                if (!_increment.Equals(value))
                {
                    _increment = value;
                    OnPropertyChanged(nameof(Increment));
                }
            }
        }

        public override Vector3d Value
        {
            get
            {
                // Reads always evaluate at the stored current time, whatever the mode.
                return Evaluate(_currentTime);
            }

            set
            {
                // For example, limits 0 to 10 on each axis turn (-2,5,12) into (0,5,10). With the
                // default limits clamping changes nothing.
                var clamped = new Vector3d(
                    Math.Clamp(value.X, _minimum.X, _maximum.X),
                    Math.Clamp(value.Y, _minimum.Y, _maximum.Y),
                    Math.Clamp(value.Z, _minimum.Z, _maximum.Z));

                // Modes other than Normal and IsSpline store nothing here, but they still reach
                // the notifications and child updates below.
                switch (Mode)
                {
                    case PropertyValueMode.Normal:
                        // In Normal mode an unchanged clamped value returns early, so no events
                        // fire and no children are touched.
                        if (_normalValue == clamped)
                        {
                            return;
                        }

                        NormalValue = clamped;
                        break;

                    case PropertyValueMode.IsSpline:
                        {
                            // A missing or differently typed spline is replaced by a new, empty
                            // Vector3d keyframe spline before the write.
                            if (SplineValue is not KeyFrameVector3dSpline spline)
                            {
                                spline = new KeyFrameVector3dSpline();
                                SplineValue = spline;
                            }

                            var time = _currentTime;
                            // A keyframe exactly at the current time is overwritten. The match
                            // uses exact TimeSpan equality.
                            var keyframe = spline.KeyFrames.FirstOrDefault(k => k.Time == time);
                            if (keyframe != null)
                            {
                                keyframe.Value = clamped;
                            }
                            else if (SplineAutoKey.NoChange(Evaluate(time), clamped) == false)
                            {
                                // Reached only when no keyframe sits at this time and
                                // SplineAutoKey.NoChange returned false for the evaluated value
                                // and the clamped one.
                                spline.Add(new KeyFrameVector3d(spline)
                                {
                                    Time = time,
                                    Value = clamped
                                });
                            }
                        }
                        break;
                }

                // X, Y and Z are read from Value, so each one is notified alongside it.
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(X));
                OnPropertyChanged(nameof(Y));
                OnPropertyChanged(nameof(Z));

                // Children get this object's clamped vector and then clamp it again against their
                // own limits.
                foreach (var child in Children.OfType<Vector3dPropertyValue>())
                {
                    child.Value = clamped;
                }
            }
        }

        public override Vector3d DefaultValue
        {
            get => base.DefaultValue;

            set
            {
                // A new default also overwrites NormalValue, so changing the default replaces the
                // current Normal-mode value.
                if (!base.DefaultValue.Equals(value))
                {
                    base.DefaultValue = value;
                    NormalValue = value;
                    OnPropertyChanged(nameof(DefaultValue));
                }
            }
        }

        public override TimeSpan CurrentTime
        {
            get
            {
                return _currentTime;
            }

            set
            {
                if (_currentTime != value)
                {
                    _currentTime = value;

                    // Events fire only outside Normal mode. Children receive the new time in every
                    // mode.
                    if (Mode != PropertyValueMode.Normal)
                    {
                        OnPropertyChanged(nameof(CurrentTime));
                        OnPropertyChanged(nameof(Value));
                        OnPropertyChanged(nameof(X));
                        OnPropertyChanged(nameof(Y));
                        OnPropertyChanged(nameof(Z));
                    }

                    foreach (var child in Children.OfType<Vector3dPropertyValue>())
                    {
                        child.CurrentTime = value;
                    }
                }
            }
        }

        public override void SaveToXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node, SaveOptions options)
        {
            // Writes the vector as "x;y;z" in invariant culture. For example, the default step
            // becomes "0.01;0.01;0.01".
            static void WriteAttr(System.Xml.XmlDocument d, System.Xml.XmlNode n, string name, Vector3d v)
            {
                var attr = d.CreateAttribute(name);
                attr.Value = $"{v.X.ToString(System.Globalization.CultureInfo.InvariantCulture)};" +
                             $"{v.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)};" +
                             $"{v.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                n.Attributes.Append(attr);
            }

            // The base class writes first, so the limit attributes follow its attributes.
            base.SaveToXml(doc, node, options);

            WriteAttr(doc, node, "min", _minimum);
            WriteAttr(doc, node, "max", _maximum);
            WriteAttr(doc, node, "inc", _increment);

            // In Normal mode, a "value" attribute that the base wrote is rewritten as x;y;z from
            // Value. If the base wrote none, none is added here.
            if (Mode == PropertyValueMode.Normal)
            {
                if (node.Attributes?["value"] != null)
                {
                    var current = Value;
                    node.Attributes["value"].Value = $"{current.X.ToString(System.Globalization.CultureInfo.InvariantCulture)};" +
                                                     $"{current.Y.ToString(System.Globalization.CultureInfo.InvariantCulture)};" +
                                                     $"{current.Z.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
                }
            }
        }

        public override void LoadFromXml(System.Xml.XmlDocument doc, System.Xml.XmlNode node)
        {
            // Anything other than exactly three semicolon-separated parts, or any part that does
            // not parse, yields the zero vector. For example, "1;2" gives (0,0,0).
            static Vector3d ParseVec(string s)
            {
                var p = s.Split(';');
                if (p.Length != 3) return Vector3d.Zero;
                return double.TryParse(p[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) &&
                       double.TryParse(p[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y) &&
                       double.TryParse(p[2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var z)
                    ? new Vector3d(x, y, z)
                    : Vector3d.Zero;
            }

            // The limits go straight into the fields, with no notification, no min/max ordering
            // and no reclamp of the value.
            var minAttr = node.Attributes?["min"]?.Value;
            if (minAttr != null)
                _minimum = ParseVec(minAttr);

            var maxAttr = node.Attributes?["max"]?.Value;
            if (maxAttr != null)
                _maximum = ParseVec(maxAttr);

            var incAttr = node.Attributes?["inc"]?.Value;
            if (incAttr != null)
                _increment = ParseVec(incAttr);

            var valueAttr = node.Attributes?["value"]?.Value;

            // The attribute is taken off before base.LoadFromXml, so only this class parses the
            // value.
            if (valueAttr != null)
            {
                node.Attributes.RemoveNamedItem("value");
            }

            base.LoadFromXml(doc, node);

            if (Mode == PropertyValueMode.Normal && valueAttr != null)
            {
                // A value that fails to parse becomes zero. The parsed value is stored directly,
                // without clamping.
                if (!TryParseVector3d(valueAttr, out _normalValue))
                    _normalValue = Vector3d.Zero;
                OnPropertyChanged(nameof(Value));
            }

            // The original text is appended back, so the node keeps its "value" attribute, now as
            // its last attribute.
            if (valueAttr != null)
            {
                var attr = doc.CreateAttribute("value");
                attr.Value = valueAttr;
                node.Attributes.Append(attr);
            }
        }

        /// <summary>
        /// Accepts commas or semicolons as separators. "1.5;2;3" gives (1.5,2,3). "1,5;2;3" splits
        /// into four parts and fails. A failure can leave some parts filled, which is why the
        /// caller resets to zero.
        /// </summary>
        private static bool TryParseVector3d(string s, out Vector3d v)
        {
            v = Vector3d.Zero;
            var parts = s.Split(new[] { ',', ';' });
            return parts.Length == 3 &&
                   double.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v.X) &&
                   double.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v.Y) &&
                   double.TryParse(parts[2], System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out v.Z);
        }

        /// <summary>
        /// The default limits span the whole double range, and the default step is 0.01 on each
        /// axis.
        /// </summary>
        private Vector3d _minimum = new(double.MinValue, double.MinValue, double.MinValue);
        private Vector3d _maximum = new(double.MaxValue, double.MaxValue, double.MaxValue);
        private Vector3d _increment = new(0.01, 0.01, 0.01);

        public Vector3dPropertyValue(string name, string key, IPropertyEntry owner)
            : base(name, key, owner)
        {
            // The spline is installed first. NormalValue is assigned explicitly because the
            // DefaultValue setter returns early when the base default already equals zero.
            SplineValue = new KeyFrameVector3dSpline();
            DefaultValue = Vector3d.Zero;
            NormalValue = DefaultValue;
        }
    }
}
