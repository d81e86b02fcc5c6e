namespace Bloom.QuavoTra.Unity.DataBinding
{
    public abstract class DBaseDataBindingTo<TS, TD> : DBaseDataBindingTo<TD>
    {
        public bool UseDefaultValue;
        public TS DefaultValue;

        protected abstract TD TransformData(TS source);
        protected override bool HasDefaultValue => UseDefaultValue;

        protected DBaseSubscriber<TS> subscriber { get => (DBaseSubscriber<TS>)subscribers[0]; set => subscribers[0] = value; }

        protected override void Awake()
        {
            base.Awake();
            if (PathDatum.Datum == null)
            {
                // With no configured path, one empty path is created. TrySubscribe then warns that
                // no binding path is set.
                PathDatum.Datum = new DBasePathData[] { new DBasePathData { RawString = "", Array = new string[0] } };
            }

            subscriber = PathDatum.Datum[0].Build<TS>(this);
        }

        /// <summary>
        /// Missing data applies DefaultValue only when UseDefaultValue is set. Otherwise the target
        /// keeps its last value.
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
}
