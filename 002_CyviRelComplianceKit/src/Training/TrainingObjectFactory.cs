/*
 * Wraps a vault object version in a typed training object by asking each registered wrapper
 * function in turn whether the configuration holds a definition that matches the object. Create<T>
 * walks Wrappers in list order and skips any wrapper whose declared return type cannot be assigned
 * to T. It returns the first non-null result. Each Wrap method scans one definition list of the
 * configuration and wraps the first match, or returns null.
 */
using System.Collections.Generic;
using CyviRel.VAF.Common;

namespace CyviRel.ComplianceKit.Training {
    public static class TrainingObjectFactory {
        public static ITrainingObject Create(TrainingConfiguration conf, ObjVerEx objVerEx) {
            // Every wrapper's return type is assignable to ITrainingObject, so this overload tries
            // all of them.
            return Create<ITrainingObject>(conf, objVerEx);
        }
        public static T Create<T>(TrainingConfiguration conf, ObjVerEx objVerEx) where T : ITrainingObject {
            ITrainingObject result = null;
            foreach(var wrapper in Wrappers) {
                // The filter uses the return type declared on the delegate's target method. For
                // example, Create<Learner> tries only WrapLearner, because that is the only one
                // declared to return Learner.
                if (typeof(T).IsAssignableFrom(wrapper.Method.ReturnType)
                && TryWrap(wrapper, conf, objVerEx, out result)) {
                    return (T)result;
                }
            }
            // Reaching this line means no qualifying wrapper matched, so result still holds the
            // null from the last attempt, or its initial null if no wrapper qualified.
            return (T)result;
        }

        /// <summary>
        /// Returns true only when the wrapper produced a non-null object.
        /// </summary>
        public static bool TryWrap(TrainingObjectWrapper wrapper, TrainingConfiguration conf, ObjVerEx objVerEx, out ITrainingObject obj) {
            obj = wrapper(conf, objVerEx);
            return obj != null;
        }

        public static TrainingItem WrapTrainingItem(TrainingConfiguration conf, ObjVerEx objVerEx) {
            // The first matching definition wins, so the order of conf.Items decides which one is
            // used when several match.
            foreach(var def in conf.Items) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingItem() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static Learner WrapLearner(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Learners) {
                if (def.IsMatch(objVerEx)) {
                    return new Learner() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static TrainingRule WrapRule(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Rules) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingRule() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static TrainingGroup WrapGroup(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Groups) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingGroup() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static TrainingMembership WrapMembership(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Memberships) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingMembership() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static TrainingRecord WrapRecord(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Records) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingRecord() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }

        public static TrainingEvent WrapEvent(TrainingConfiguration conf, ObjVerEx objVerEx) {
            foreach (var def in conf.Events) {
                if (def.IsMatch(objVerEx)) {
                    return new TrainingEvent() { Conf = conf, Def = def, ObjVerEx = objVerEx };
                }
            }
            return null;
        }


        public delegate ITrainingObject TrainingObjectWrapper(TrainingConfiguration conf, ObjVerEx objVerEx);
        /// <summary>
        /// List order sets priority. An object that matches definitions in both Items and Rules
        /// comes back as a TrainingItem when Create&lt;ITrainingObject&gt; is called.
        /// </summary>
        public static readonly List<TrainingObjectWrapper> Wrappers = new List<TrainingObjectWrapper>(){
            new TrainingObjectWrapper(WrapTrainingItem),
            new TrainingObjectWrapper(WrapLearner),
            new TrainingObjectWrapper(WrapRule),
            new TrainingObjectWrapper(WrapGroup),
            new TrainingObjectWrapper(WrapMembership),
            new TrainingObjectWrapper(WrapRecord),
            new TrainingObjectWrapper(WrapEvent),
        };
    }
}
