/*
 * Two contracts: apply a form by string id; read ground height at x, z.
 */
namespace BrateNo
{
    public interface IDoctrineTarget
    {
        void ApplyForm(string formId);
    }

    public interface IGroundHeight
    {
        float GroundAt(float x, float z);
    }
}
