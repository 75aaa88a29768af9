/*
 * Tests UndoService together with the add, move and delete actions acting on a screenshot's
 * annotation list. Each test records actions that have already been applied, then undoes and
 * redoes them and checks the list, the box's position and the CanUndo and CanRedo flags. The last
 * test saves the history and restores it, and also restores an object that is not a saved history.
 */
using Snipper.Domain.Interfaces;
using Snipper.Domain.Models;
using Snipper.Domain.Services;
using Snipper.Domain.Services.Actions;

namespace Snipper.Domain.Tests
{
    public class UndoServiceTests : TemporaryCacheTests
    {
        private readonly IUndoService _undo = new UndoService();
        private readonly Screenshot _screenshot;
        private readonly ShapeAnnotation _box = new(ShapeType.Box, 0, 0, 10, 10, "#FF0000", "Transparent", 4);

        public UndoServiceTests()
        {
            // Made here, not in a field initializer, so that the base constructor has moved the cache first.
            _screenshot = new Screenshot("Capture 1", [1]);
        }

        /// <summary>
        /// Performs the add first and then records it; Record is only given actions that have
        /// already happened.
        /// </summary>
        private void Add(Annotation annotation)
        {
            var action = new AddAnnotationAction(annotation, _screenshot.Annotations);
            action.Execute();
            _undo.Record(action);
        }

        [Fact]
        public void AddMoveAndDeleteAreUndoneAndRedone()
        {
            var canUndoChanges = 0;
            // The handler counts every raise of the event, whether or not CanUndo actually
            // changed.
            _undo.CanUndoChanged += (_, _) => canUndoChanges++;

            Add(_box);
            // The box is moved directly, so the move action below is only recorded, with the old
            // position (0, 0) and the unchanged size of 10 by 10.
            _box.X = 20;
            _box.Y = 30;
            _undo.Record(new MoveAnnotationAction(_box, 0, 0, 10, 10, 0, 0));
            var delete = new DeleteAnnotationAction(_box, _screenshot.Annotations);
            delete.Execute();
            _undo.Record(delete);
            Assert.Empty(_screenshot.Annotations);

            _undo.Undo();
            Assert.Same(_box, Assert.Single(_screenshot.Annotations));
            _undo.Undo();
            Assert.Equal((0.0, 0.0), (_box.X, _box.Y));
            _undo.Undo();
            Assert.Empty(_screenshot.Annotations);
            Assert.False(_undo.CanUndo);

            _undo.Redo();
            _undo.Redo();
            Assert.Same(_box, Assert.Single(_screenshot.Annotations));
            Assert.Equal((20.0, 30.0), (_box.X, _box.Y));
            _undo.Redo();
            Assert.Empty(_screenshot.Annotations);
            Assert.False(_undo.CanRedo);
            // Three records, three undos and three redos make 9 raises, so the event is raised on
            // every call even when CanUndo keeps its value.
            Assert.Equal(9, canUndoChanges);
        }

        [Fact]
        public void ANewRecordClearsRedo()
        {
            Add(_box);
            _undo.Undo();
            Assert.True(_undo.CanRedo);

            // Recording a new action after an undo throws away the undone add, so it can no longer
            // be redone.
            Add(new BlurAnnotation(0, 0, 5, 5));

            Assert.False(_undo.CanRedo);
            Assert.True(_undo.CanUndo);
        }

        [Fact]
        public void SavedStateIsRestoredAndAnyOtherObjectEmptiesTheHistory()
        {
            Add(_box);
            Add(new BlurAnnotation(0, 0, 5, 5));
            _undo.Undo();

            // SaveState takes the history out of the service: afterwards nothing can be undone or
            // redone.
            var state = _undo.SaveState();
            Assert.False(_undo.CanUndo || _undo.CanRedo);

            _undo.RestoreState(state);
            Assert.True(_undo.CanUndo && _undo.CanRedo);
            // Redo adds the blur again, and then two undos remove the blur and the box, leaving
            // the list empty.
            _undo.Redo();
            _undo.Undo();
            _undo.Undo();
            Assert.Empty(_screenshot.Annotations);

            // A value that SaveState did not return empties the history instead of throwing.
            _undo.RestoreState("not a history");
            Assert.False(_undo.CanUndo || _undo.CanRedo);
        }
    }
}
