/*
 * Builds one-source and two-source bindings on top of DBaseDataBindingTo<T>. In Awake each builds
 * its typed subscribers from PathDatum slots, padding missing paths first. On any change it reads
 * the current source values, converts them with TransformData and pushes the result to the
 * targets. If a source is missing, the configured defaults stand in when UseDefaultValue is set;
 * otherwise nothing is pushed, and targets keep their last value.
 */
namespace Bloom.QuavoTra.Unity.DataBinding
{
    public abstract class DBaseDataBindingTo<TS, TD> : DBaseDataBindingTo<TD>
    {
        public bool UseDefaultValue;
        public TS DefaultValue;

        protected abstract TD TransformData(TS source);
        protected override bool HasDefaultValue => UseDefaultValue;

        /// <summary>
        /// Slot 0 is filled in Awake, so the subscriber is only valid after Awake.
        /// </summary>
        protected DBaseSubscriber<TS> subscriber { get => (DBaseSubscriber<TS>)subscribers[0]; set => subscribers[0] = value; }

        protected override void Awake()
        {
            // Base Awake sets up the targets first; PreparePaths must run before Build indexes
            // Datum[0].
            base.Awake();
            PreparePaths(1);
            subscriber = PathDatum.Datum[0].Build<TS>(this);
        }

        /// <summary>
        /// Ignores which subscriber called and reads its only subscriber. A missing value without a
        /// default leaves the targets untouched.
        /// </summary>
        public override void OnSubscribeChanged(IDBaseSubscriber subscriber)
        {
            if (!this.subscriber.ValueExist)
            {
                if (UseDefaultValue)
                {
                    UpdateTargetValue(TransformData(DefaultValue));
                }

                return;
            }

            UpdateTargetValue(TransformData(this.subscriber.Value));
        }
    }

    public abstract class DBaseDataBindingTo<TS1, TS2, TD>
        : DBaseDataBindingTo<TD>
    {
        public bool UseDefaultValue;
        public TS1 DefaultValue1;
        public TS2 DefaultValue2;

        protected abstract TD TransformData(TS1 source1, TS2 source2);
        protected override bool HasDefaultValue => UseDefaultValue;

        /// <summary>
        /// The two subscribers use Datum slots 0 and 1; Awake pads PathDatum to two paths.
        /// </summary>
        protected DBaseSubscriber<TS1> subscriber1 { get => (DBaseSubscriber<TS1>)subscribers[0]; set => subscribers[0] = value; }
        protected DBaseSubscriber<TS2> subscriber2 { get => (DBaseSubscriber<TS2>)subscribers[1]; set => subscribers[1] = value; }

        protected override void Awake()
        {
            base.Awake();
            PreparePaths(2);
            subscriber1 = PathDatum.Datum[0].Build<TS1>(this);
            subscriber2 = PathDatum.Datum[1].Build<TS2>(this);
        }

        /// <summary>
        /// Example: source 1 holds 3, source 2 is missing, and UseDefaultValue is set:
        /// TransformData(3, DefaultValue2) is pushed. With UseDefaultValue off, nothing is pushed.
        /// One flag governs both sources.
        /// </summary>
        public override void OnSubscribeChanged(IDBaseSubscriber subscriber)
        {
            TS1 source1 = subscriber1.Value;
            TS2 source2 = subscriber2.Value;
            if (!subscriber1.ValueExist)
            {
                if (!UseDefaultValue)
                {
                    return;
                }

                source1 = DefaultValue1;
            }

            if (!subscriber2.ValueExist)
            {
                if (!UseDefaultValue)
                {
                    return;
                }

                source2 = DefaultValue2;
            }

            UpdateTargetValue(TransformData(source1, source2));
        }
    }
}
