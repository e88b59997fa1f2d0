namespace PRIRONOR.Companions.Life
{
    // Progreso hacia la meta del plan. Un cuerpo que no acorta la distancia
    // varios segundos seguidos está atascado y hay que soltarlo.
    internal sealed class GoalProgress
    {
        private float _best = -1f;
        private float _stuck;

        internal void Reset()
        {
            _best = -1f;
            _stuck = 0f;
        }

        internal bool Sample(float distance, float dt)
        {
            // Counts as progress only when the distance beats the best so far by more than 0.5 m;
            // the first sample always counts.
            if (_best < 0f || distance < _best - LifePlanRules.ProgressStep)
            {
                _best = distance;
                _stuck = 0f;
                return true;
            }
            _stuck += dt;
            // False once 6 s in total have passed without progress.
            return _stuck < LifePlanRules.StuckSeconds;
        }
    }
}
