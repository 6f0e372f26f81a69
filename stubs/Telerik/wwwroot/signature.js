// Stand-in for the drawing part of the Telerik Signature: pointer strokes on a canvas, handed to
// .NET as a PNG data URL when each stroke ends.
export function init(canvas, dotnet, options) {
    const state = { options, drawing: false, points: [] };
    canvas._signature = state;
    const rect = canvas.getBoundingClientRect();
    canvas.width = Math.max(1, Math.round(rect.width));
    canvas.height = Math.max(1, Math.round(rect.height));
    canvas.style.touchAction = 'none';
    setValue(canvas, options.value);

    const point = e => {
        const r = canvas.getBoundingClientRect();
        return { x: (e.clientX - r.left) * canvas.width / r.width, y: (e.clientY - r.top) * canvas.height / r.height };
    };
    canvas.addEventListener('pointerdown', e => {
        canvas.setPointerCapture(e.pointerId);
        state.drawing = true;
        state.points = [point(e)];
        stroke(canvas, state);
    });
    canvas.addEventListener('pointermove', e => {
        if (!state.drawing) return;
        state.points.push(point(e));
        stroke(canvas, state);
    });
    const end = () => {
        if (!state.drawing) return;
        state.drawing = false;
        dotnet.invokeMethodAsync('SetValue', canvas.toDataURL('image/png'));
    };
    canvas.addEventListener('pointerup', end);
    canvas.addEventListener('pointercancel', end);
}

// Draws the newest piece of the current stroke: straight, or through midpoints when smooth.
function stroke(canvas, state) {
    const ctx = canvas.getContext('2d');
    const p = state.points, n = p.length;
    ctx.strokeStyle = '#000';
    ctx.fillStyle = '#000';
    ctx.lineWidth = state.options.strokeWidth;
    ctx.lineCap = 'round';
    ctx.lineJoin = 'round';
    if (n === 1) {
        ctx.beginPath();
        ctx.arc(p[0].x, p[0].y, ctx.lineWidth / 2, 0, 2 * Math.PI);
        ctx.fill();
        return;
    }
    ctx.beginPath();
    if (state.options.smooth && n > 2) {
        const mid = (a, b) => ({ x: (a.x + b.x) / 2, y: (a.y + b.y) / 2 });
        const from = mid(p[n - 3], p[n - 2]), to = mid(p[n - 2], p[n - 1]);
        ctx.moveTo(from.x, from.y);
        ctx.quadraticCurveTo(p[n - 2].x, p[n - 2].y, to.x, to.y);
    } else {
        ctx.moveTo(p[n - 2].x, p[n - 2].y);
        ctx.lineTo(p[n - 1].x, p[n - 1].y);
    }
    ctx.stroke();
}

// Clears the canvas to its background and draws the image of a data URL, if any.
export function setValue(canvas, value) {
    const ctx = canvas.getContext('2d');
    ctx.clearRect(0, 0, canvas.width, canvas.height);
    const background = canvas._signature?.options.background;
    if (background) {
        ctx.fillStyle = background;
        ctx.fillRect(0, 0, canvas.width, canvas.height);
    }
    if (value) {
        const image = new Image();
        image.onload = () => ctx.drawImage(image, 0, 0, canvas.width, canvas.height);
        image.src = value;
    }
}
