/*
 * An animal's id, its level from 1, and whether it is adult.
 */
namespace MELVINEX.Village.Core
{
    public class PastureAnimal
    {
        public string Id = "";
        public int Level = 1;
        public bool Adult = true;
    }
}
